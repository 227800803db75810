using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfImage.Helpers;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Stiply.Tests
{
    public class ImageExtractorTests
    {
        static byte[] Png(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void FindsTheReferenceImageWithItsPageAndPlace()
        {
            var signature = new Bitmap(12, 12);
            var other = new Bitmap(12, 12);
            // A blank image too small for the (10, 10) sample, with the reference's white corners.
            var small = new Bitmap(5, 5);
            for (int x = 0; x < 12; x++)
            {
                for (int y = 0; y < 12; y++)
                {
                    signature.SetPixel(x, y, x == y && x > 0 && x < 11 ? Color.FromArgb(255, 20 * x, 20 * y, 100) : Color.White);
                    other.SetPixel(x, y, Color.Gray);
                    if (x < 5 && y < 5)
                        small.SetPixel(x, y, Color.White);
                }
            }
            signature.Save(".\\ondertekening.bmp", ImageFormat.Bmp);
            var builder = new PdfDocumentBuilder();
            var firstPage = builder.AddPage(PageSize.A4);
            firstPage.AddPng(Png(other), new PdfRectangle(100, 100, 160, 150));
            firstPage.AddPng(Png(small), new PdfRectangle(300, 100, 305, 105));
            builder.AddPage(PageSize.A4).AddPng(Png(signature), new PdfRectangle(100, 100, 160, 150));
            string pdf = Path.GetTempFileName();
            File.WriteAllBytes(pdf, builder.Build());

            try
            {
                var image = ImageExtractor.ExtractImagesFromFile(pdf).Single();

                Assert.Equal(2, image.pageIndex);
                Assert.Equal(595, image.pageWidth, 0);
                Assert.Equal(842, image.pageHeight, 0);
                Assert.Equal(100, image.xPos, 1);
                Assert.Equal(842 - 100 - 50, image.yPos, 1);
            }
            finally
            {
                File.Delete(".\\ondertekening.bmp");
            }
        }
    }
}
