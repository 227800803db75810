/*
 * Finds every image in a PDF whose sample pixels match a reference bitmap loaded from the working
 * directory, and records where it sits on its page. ExtractImagesFromFile creates a private
 * instance and walks the pages in order. Before handing each page to the iTextSharp content
 * parser, it stores that page's size on the instance. The parser then calls RenderImage back for
 * each image on the page, and the text callbacks do nothing. Matching images are kept undisposed
 * in the returned list and all other images are disposed. The reference bitmap is disposed when
 * extraction ends, so an instance serves one file only.
 */
using iTextSharp.text.pdf.parser;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;

namespace PdfImage.Helpers
{
    class ImageExtractor : IRenderListener
    {
        /// <summary>
        /// Rotation-adjusted page size, set for each page before its content is parsed and read by
        /// RenderImage to turn the bottom-up PDF y into a top-down one.
        /// </summary>
        private float _pageWidth;
        private float _pageHeight;
        /// <summary>
        /// Matching images stay undisposed in here, so disposing them is left to whoever receives
        /// the list.
        /// </summary>
        private readonly List<StiplyImage> _stiplyImages;
        private readonly System.Drawing.Image _baseImage;

        /// <summary>
        /// One-based, because PdfReader numbers pages from 1; it is copied into each recorded image
        /// as its page index.
        /// </summary>
        private int _currentPage = 1;

        /// <summary>
        /// The reference bitmap path is relative, so it resolves against the process's current
        /// directory, and Image.FromFile throws if the file is absent.
        /// </summary>
        private ImageExtractor()
        {
            _baseImage = System.Drawing.Image.FromFile(".\\ondertekening.bmp");
            _stiplyImages = new List<StiplyImage>();
        }

        /// <summary>
        /// Extracts the images from a given PDF.
        /// </summary>
        /// <param name="pdfFileName">Name of the PDF.</param>
        /// <returns></returns>
        public static List<StiplyImage> ExtractImagesFromFile(string pdfFileName)
        {
            var extractor = new ImageExtractor();
            // The using disposes the reference bitmap when extraction ends, including when the
            // encryption check or parsing throws.
            using (extractor._baseImage)
            using (var pdfReader = new iTextSharp.text.pdf.PdfReader(pdfFileName))
            {
                if (pdfReader.IsEncrypted())
                    throw new ApplicationException(pdfFileName + " is encrypted.");

                var parser = new PdfReaderContentParser(pdfReader);
                while (extractor._currentPage <= pdfReader.NumberOfPages)
                {
                    extractor._pageWidth = pdfReader.GetPageSizeWithRotation(extractor._currentPage).Width;
                    extractor._pageHeight = pdfReader.GetPageSizeWithRotation(extractor._currentPage).Height;
                    // ProcessContent calls this instance's callbacks synchronously, so the page
                    // size and page number fields are current while RenderImage runs.
                    parser.ProcessContent(extractor._currentPage, extractor);
                    extractor._currentPage++;
                }
            }
            return extractor._stiplyImages;
        }

        public void BeginTextBlock() { }
        public void EndTextBlock() { }

        public void RenderText(TextRenderInfo renderInfo) { }

        /// <summary>
        /// Compares only five sample pixels: the four corners and (10, 10). A bitmap smaller than 11
        /// by 11 pixels has no (10, 10) and never matches.
        /// </summary>
        private bool CompareBitmaps(System.Drawing.Image left, System.Drawing.Image right)
        {
            // object.Equals is true when both are null or both are the same instance, so an image
            // is treated as matching itself without sampling pixels.
            if (object.Equals(left, right))
                return true;

            if (left == null || right == null)
                return false;

            // An image that is not a Bitmap never matches.
            System.Drawing.Bitmap leftBitmap = left as Bitmap, rightBitmap = right as Bitmap;
            if (leftBitmap == null || rightBitmap == null)
                return false;

            if (leftBitmap.Width <= 10 || leftBitmap.Height <= 10 || rightBitmap.Width <= 10 || rightBitmap.Height <= 10)
                return false;

            return leftBitmap.GetPixel(0, 0).ToArgb() == rightBitmap.GetPixel(0, 0).ToArgb()
             && leftBitmap.GetPixel(leftBitmap.Width - 1, 0).ToArgb() == rightBitmap.GetPixel(rightBitmap.Width - 1, 0).ToArgb()
             && leftBitmap.GetPixel(0, leftBitmap.Height - 1).ToArgb() == rightBitmap.GetPixel(0, rightBitmap.Height - 1).ToArgb()
             && leftBitmap.GetPixel(leftBitmap.Width - 1, leftBitmap.Height - 1).ToArgb() == rightBitmap.GetPixel(rightBitmap.Width - 1, rightBitmap.Height - 1).ToArgb()
             && leftBitmap.GetPixel(10, 10).ToArgb() == rightBitmap.GetPixel(10, 10).ToArgb();
        }

        public void RenderImage(ImageRenderInfo renderInfo)
        {
            // get the current image
            var image = renderInfo.GetImage().GetDrawingImage();

            if (CompareBitmaps(_baseImage, image))
            {
                var imageCTM = renderInfo.GetImageCTM();
                // iTextSharp's Matrix is indexed row by row over a 3 by 3 grid, so 6 and 7 are the
                // x and y translation and 4 is the vertical scale. Images are drawn into a unit
                // square, so for an unrotated image that scale is its height in points.
                var xPos = imageCTM[6];
                var yPos = imageCTM[7];
                var imageHeight = imageCTM[4];
                // The y value is the image's top edge counted from the top of the page. For
                // example, page height 842, yPos 100 and image height 50 give 842 - 100 - 50 = 692.
                _stiplyImages.Add(new StiplyImage(image, xPos, _pageHeight - yPos - imageHeight, _currentPage, _pageWidth, _pageHeight));
            }
            else if (image != null)
                image.Dispose();
        }
    }

    /// <summary>
    /// Plain holder for one matched image, its top-left position in points with y counted from the
    /// page top, its one-based page number stored as a float, and the size of that page.
    /// </summary>
    internal class StiplyImage
    {
        public StiplyImage(System.Drawing.Image Image, float XPos, float YPos, float PageIndex, float PageWidth, float PageHeight)
        {
            image = Image;
            xPos = XPos;
            yPos = YPos;
            pageIndex = PageIndex;
            pageWidth = PageWidth;
            pageHeight = PageHeight;
        }
        public System.Drawing.Image image { get; set; }
        public float xPos { get; set; }
        public float yPos { get; set; }
        public float pageIndex { get; set; }
        public float pageWidth { get; set; }
        public float pageHeight { get; set; }
    }
}
