// Stand-in for iTextSharp 5, which no package registry serves here. It holds only the members
// that src/PdfImage/Helpers calls, and hands the PDF work on to PdfPig.
using System;
using System.Drawing;
using System.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; private set; }
        public float Height { get; private set; }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly PdfDocument Document;

        public PdfReader(string fileName)
        {
            Document = PdfDocument.Open(fileName);
        }

        public int NumberOfPages { get { return Document.NumberOfPages; } }

        public bool IsEncrypted()
        {
            return Document.IsEncrypted;
        }

        /// <summary>
        /// The page's media box, with width and height swapped for a page turned by 90 or 270 degrees.
        /// </summary>
        public Rectangle GetPageSizeWithRotation(int pageNumber)
        {
            Page page = Document.GetPage(pageNumber);
            var box = page.MediaBox.Bounds;
            if (page.Rotation.SwapsAxis)
                return new Rectangle((float)box.Height, (float)box.Width);
            return new Rectangle((float)box.Width, (float)box.Height);
        }

        public void Close()
        {
            Document.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}

namespace iTextSharp.text.pdf.parser
{
    public class SimpleTextExtractionStrategy
    {
    }

    public static class PdfTextExtractor
    {
        /// <summary>
        /// The text of the page (1-based) in the order its content stream draws it.
        /// </summary>
        public static string GetTextFromPage(PdfReader reader, int pageNumber, SimpleTextExtractionStrategy strategy)
        {
            return ContentOrderTextExtractor.GetText(reader.Document.GetPage(pageNumber));
        }
    }

    public class TextRenderInfo
    {
    }

    public interface IRenderListener
    {
        void BeginTextBlock();
        void EndTextBlock();
        void RenderText(TextRenderInfo renderInfo);
        void RenderImage(ImageRenderInfo renderInfo);
    }

    public class PdfReaderContentParser
    {
        private readonly PdfReader _reader;

        public PdfReaderContentParser(PdfReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Calls RenderImage once for each image drawn on the page (1-based).
        /// </summary>
        public void ProcessContent(int pageNumber, IRenderListener listener)
        {
            foreach (IPdfImage image in _reader.Document.GetPage(pageNumber).GetImages())
                listener.RenderImage(new ImageRenderInfo(image));
        }
    }

    public class ImageRenderInfo
    {
        private readonly IPdfImage _image;

        internal ImageRenderInfo(IPdfImage image)
        {
            _image = image;
        }

        public PdfImageObject GetImage()
        {
            return new PdfImageObject(_image);
        }

        /// <summary>
        /// The matrix that maps the unit square onto the image's place on the page: [0] the width,
        /// [4] the height, [6] and [7] the lower-left corner, in points.
        /// </summary>
        public Matrix GetImageCTM()
        {
            var bounds = _image.BoundingBox;
            return new Matrix((float)bounds.Width, 0, 0, (float)bounds.Height, (float)bounds.Left, (float)bounds.Bottom);
        }
    }

    public class PdfImageObject
    {
        private readonly IPdfImage _image;

        internal PdfImageObject(IPdfImage image)
        {
            _image = image;
        }

        /// <summary>
        /// The decoded image; an image that PdfPig can't turn into PNG (a JPEG) is read from its
        /// raw bytes.
        /// </summary>
        public System.Drawing.Image GetDrawingImage()
        {
            byte[] bytes;
            if (!_image.TryGetPng(out bytes))
                bytes = _image.RawBytes.ToArray();
            return new Bitmap(new MemoryStream(bytes));
        }
    }

    /// <summary>
    /// A 3x3 matrix in rows a b 0, c d 0, e f 1, indexed 0 to 8 row by row.
    /// </summary>
    public class Matrix
    {
        private readonly float[] _values;

        public Matrix(float a, float b, float c, float d, float e, float f)
        {
            _values = new[] { a, b, 0, c, d, 0, e, f, 1 };
        }

        public float this[int index] { get { return _values[index]; } }
    }
}
