/*
 * Reads the text of every page once, when the object is constructed, and then answers whether a
 * placeholder written as {{name}} appears on any page. The static FieldName methods build those
 * placeholder names, and Program reuses them as the field names it passes when adding signers. If
 * the file does not exist, no pages are read and every Has check returns false.
 */
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using System;
using System.Collections.Generic;
using System.IO;

namespace PdfImage.Helpers
{
    public class TextExtractor
    {
        private List<string> textPages = new List<string>();

        public TextExtractor(string pdfFileName)
        {
            textPages.Clear();
            // A missing file is not an error here: the page list stays empty and every placeholder
            // check reports false.
            if (File.Exists(pdfFileName))
            {
                using (PdfReader reader = new PdfReader(pdfFileName))
                {
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                    {
                        // Each page's text is kept separately, so a placeholder is only found when
                        // it appears whole within one page's extracted text.
                        textPages.Add(PdfTextExtractor.GetTextFromPage(reader, i, new SimpleTextExtractionStrategy()));
                    }
                    reader.Close();
                }
            }
        }

        public static string FieldNameSignature(int index)
        {
            return "signature" + index.ToString();
        }

        public static string FieldNameSignatureCompany()
        {
            return "signaturecompany";
        }

        public static string FieldNameSignatureChildminder()
        {
            return "signatureG";
        }

        /// <summary>
        /// For example, index '1' and fieldIndex 3 give "textfield1_3".
        /// </summary>
        public static string FieldNameTextField(char index, int fieldIndex)
        {
            return "textfield" + index.ToString() + "_" + fieldIndex.ToString();
        }

        private bool HasText(string text)
        {
            foreach (string s in textPages)
            {
                // The braces are part of the search, so "signature1" does not match inside
                // "{{signature10}}", and a bare name without braces is not found.
                if (s.Contains("{{" + text + "}}"))
                {
                    return true;
                }

            }
            return false;
        }

        public bool HasSignature1()
        {
            return HasText(FieldNameSignature(1));
        }

        public bool HasSignature2()
        {
            return HasText(FieldNameSignature(2));
        }

        public bool HasSignatureOrganisation()
        {
            return HasText(FieldNameSignatureCompany());
        }

        public bool HasSignatureChildminder()
        {
            return HasText(FieldNameSignatureChildminder());
        }

        public bool HasTextfield(char index, int fieldIndex)
        {
            return HasText(FieldNameTextField(index, fieldIndex));
        }
    }
}
