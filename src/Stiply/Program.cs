/*
 * Command-line entry point that sends a PDF for signing. Main reads /name=value options, copies
 * the document to a temp file and scans that copy for signature placeholders. At least the
 * first-signer or childminder placeholder must be present. It then creates a sign request through
 * the Stiply object, adds one signer for each placeholder found, in a fixed order, and either
 * sends the request or leaves it queued. The temp copy is deleted in a finally block, and any
 * exception is printed and shown in an error window. ObjectExtensions turns an object's properties
 * into a name-to-value dictionary.
 */
using System;
using System.Web.Script.Serialization;
using PdfImage.Helpers;
using System.IO;
using System.Collections.Generic;
using System.Linq;


namespace Stiply
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Builds the dictionary from the object's properties and then adds one more entry.
        /// Dictionary.Add throws if the name already exists, for example adding "a" to new { a = 1
        /// }.
        /// </summary>
        public static IDictionary<string, object> AddProperty(this object obj, string name, object value)
        {
            var dictionary = obj.ToDictionary();
            dictionary.Add(name, value);
            return dictionary;
        }

        public static IDictionary<string, object> ToDictionary(this object obj)
        {
            IDictionary<string, object> result = new Dictionary<string, object>();
            // TypeDescriptor gives the object's properties, including those of anonymous types,
            // and each value is read once at this moment.
            var properties = System.ComponentModel.TypeDescriptor.GetProperties(obj);
            foreach (System.ComponentModel.PropertyDescriptor property in properties)
                result.Add(property.Name, property.GetValue(obj));
            return result;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Verstuur pdf via Stiply");

            // init arguments
            int nAdministration = 1;
            string sUser = string.Empty;
            string sDocument = string.Empty;
            string sRecipient1 = string.Empty;
            string sRecipient2 = string.Empty;
            string sChildminder = string.Empty;
            string sComment = string.Empty;
            string sEmandate = string.Empty;
            // The term is passed unchanged to the Stiply constructor, and "2w" is used only when
            // no /term option is given.
            string sTerm = "2w";
            string sProfile = string.Empty;
            bool bDebugMode = false;
            bool bSendImmediately = true;

            // parse arguments
            for (int i = 0; i < args.Length; i++)
            {
                // Only the option's name is lowercased, and the value is everything after the
                // first '='. An unknown option is ignored. A value option written without '='
                // throws here, before the try block, so no error window is shown.
                List<string> paramSplit = args[i].Split(new[] { '=' }, 2).ToList();
                paramSplit[0] = paramSplit[0].ToLower();
                switch (paramSplit[0])
                {
                    case "/administration":
                        // A value that is not a number, such as /administration=abc, falls back to
                        // administration 1.
                        if (!int.TryParse(paramSplit[1].Trim(), out nAdministration))
                            nAdministration = 1;
                        break;
                    case "/user":
                        sUser = paramSplit[1].Trim();
                        break;
                    case "/document":
                        sDocument = paramSplit[1].Trim();
                        break;
                    case "/recipient1":
                        sRecipient1 = paramSplit[1].Trim();
                        break;
                    case "/recipient2":
                        sRecipient2 = paramSplit[1].Trim();
                        break;
                    case "/childminder":
                        sChildminder = paramSplit[1].Trim();
                        break;
                    case "/comment":
                        sComment = paramSplit[1].Trim();
                        break;
                    // Flag options take no value, and anything written after an '=' is ignored.
                    case "/queuesignrequest":
                        bSendImmediately = false;
                        break;
                    case "/emandate":
                        sEmandate = paramSplit[1].Trim();
                        break;
                    case "/term":
                        sTerm = paramSplit[1].Trim();
                        break;
                    case "/profile":
                        sProfile = paramSplit[1].Trim();
                        break;
                    // Debug mode also keeps the console open at the end of Main until Enter is
                    // pressed.
                    case "/debug":
                        bDebugMode = true;
                        Console.WriteLine("DEBUGMODE");
                        break;
                }
            }

            try
            {
                // check if source document exists
                if (File.Exists(sDocument))
                {
                    // copy file to temp location
                    var tempFile = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    // Everything after this works on the uniquely named copy, which is both
                    // scanned and uploaded; the source file is only read.
                    CopyPdf(sDocument, tempFile);

                    // This inner finally removes the temp copy before the outer catch shows any
                    // error, so no copy is left behind even on failure.
                    try
                    {
                        // read pdf for signrequests
                        var extractor = new TextExtractor(tempFile);

                        bool bSigner1 = extractor.HasSignature1();
                        bool bSigner2 = extractor.HasSignature2();
                        bool bSignerChildminder = extractor.HasSignatureChildminder();
                        bool bSignerOrganisation = extractor.HasSignatureOrganisation();
                        // A document that has only the second-signer or organisation placeholder
                        // is rejected before any call to the service is made.
                        if (!bSigner1 && !bSignerChildminder)
                            throw new Exception("Positionering van de handtekening niet gevonden");

                        Console.WriteLine("");

                        // send signrequest to Stiply
                        var stiply = new Stiply(bDebugMode, nAdministration, sUser, sTerm);
                        Console.WriteLine(stiply.Ping("Test Stiply connectie"));
                        Console.WriteLine("Jalnetix: administratie=" + nAdministration.ToString() + ", gebruiker=" + sUser);
                        Console.WriteLine(sComment);

                        // create signrequest
                        string signrequest = stiply.AddSignRequest(tempFile, System.IO.Path.GetFileName(sDocument), sComment);

                        // add signers
                        if (bSignerOrganisation && stiply.SendOrganisationFirst)
                            Console.WriteLine(stiply.AddSigner(signrequest, stiply.OrganisationMail, TextExtractor.FieldNameSignatureCompany(), null, '1', null));
                        // Signers are added in this order: organisation (if it goes first), signer
                        // 1, signer 2, childminder, organisation (if it goes last). If both
                        // organisation flags are true, the organisation is added twice. Only
                        // signer 1 is given the e-mandate value, and the organisation signers get
                        // no text extractor.
                        if (bSigner1)
                            Console.WriteLine(stiply.AddSigner(signrequest, sRecipient1, TextExtractor.FieldNameSignature(1), extractor, '1', sEmandate));
                        if (bSigner2)
                            Console.WriteLine(stiply.AddSigner(signrequest, sRecipient2, TextExtractor.FieldNameSignature(2), extractor, '2', null));
                        if (bSignerChildminder)
                            Console.WriteLine(stiply.AddSigner(signrequest, sChildminder, TextExtractor.FieldNameSignatureChildminder(), extractor, 'G', null));
                        if (bSignerOrganisation && stiply.SendOrganisationLast)
                            Console.WriteLine(stiply.AddSigner(signrequest, stiply.OrganisationMail, TextExtractor.FieldNameSignatureCompany(), null, '1', null));

                        // send sign request
                        if (bSendImmediately)
                            Console.WriteLine(stiply.SendSignRequest(signrequest));
                        else
                        {
                            Console.WriteLine("");
                            Console.WriteLine("!!! Document niet verzonden !!!");
                            Console.WriteLine("Log in bij Stiply om dit alsnog te doen");
                            Console.WriteLine("");
                        }

                    }
                    finally
                    {
                        // remove tempfile
                        if (File.Exists(tempFile))
                            File.Delete(tempFile);
                    }
                }
                else
                    throw new Exception("Bestand bestaat niet: " + sDocument);
            }
            catch (Exception e)
            {
                // The message takes the form "[ExceptionType] message", followed by "- InnerType:
                // message" on the next line when there is an inner exception, and then the
                // document name and recipients.
                string errorString = "[" + e.GetType().ToString() + "] " + e.Message;
                if (e.InnerException != null)
                    errorString += Environment.NewLine + "- " + e.InnerException.GetType().ToString() + ": " + e.InnerException.Message;
                errorString += Environment.NewLine;
                errorString += Environment.NewLine + "Document: " + System.IO.Path.GetFileName(sDocument);
                errorString += Environment.NewLine + "Ondertekenaar 1: " + sRecipient1;
                errorString += Environment.NewLine + "Ondertekenaar 2: " + sRecipient2;
                errorString += Environment.NewLine + "Gastouder: " + sChildminder;

                Console.WriteLine(errorString);
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // Application.Run blocks until the error window is closed, so the process waits
                // for the user before ending.
                System.Windows.Forms.Application.Run(new ErrorForm() { Message = errorString });
            }
            // Also reached after an error, once the error window has been closed.
            if (bDebugMode)
                Console.ReadLine();
        }

        /// <summary>
        /// An existing destination is deleted first, because File.Copy without overwrite throws when
        /// the target exists.
        /// </summary>
        static void CopyPdf(string sourceFileName, string destFileName)
        {
            if (File.Exists(destFileName))
                File.Delete(destFileName);
            File.Copy(sourceFileName, destFileName);
        }
    }

    public class Field
    {
        public string name { get; set; }
    }
}
