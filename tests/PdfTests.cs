/*
 * Tests pass PDFs through TestFiles.Process and check the page children it raises and the
 * thumbnails ThumbsImage draws for them, including a broken PDF named in a list file beside a good
 * one. Each test gets its own folder under the current directory, created with the instance and
 * removed by Dispose, and codecs are initialised before any file is read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace FenroMex.Tests
{
    public class PdfTests : IDisposable
    {
        // relative to the current directory: a path beginning with "/" would be read as a command
        private string dir = Directory.CreateDirectory("PdfTests_" + Guid.NewGuid().ToString("N")).Name;

        public PdfTests()
        {
            LEADUtils.InitCodecs();
        }

        public void Dispose()
        {
            Utils.RemoveFolder(dir);
        }

        private static double Brightness(Bitmap bmp)
        {
            // The mean of GetBrightness over every pixel, from 0 when all black to 1 when all
            // white; a bitmap with no pixels gives NaN.
            double sum = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    sum += bmp.GetPixel(x, y).GetBrightness();
            return sum / (bmp.Width * bmp.Height);
        }

        [Fact]
        public void PdfGivesOnePageChildEachWithItsRenderedThumbnail()
        {
            // a non-ASCII name opens too (LoadUnicode reads the bytes itself)
            string file = Path.Combine(dir, "račun_čšž.pdf");
            File.WriteAllBytes(file, TestFiles.Pdf(true, false, true));
            Content root = new Content(file, null);

            // Process also returns the root, which is filtered out, leaving only the pages.
            List<Content> pages = TestFiles.Process(root).Where(c => c != root).ToList();

            // Pages are numbered from 1 and each knows the total of 3; the root's thumbnail is
            // hidden while its pages show theirs.
            Assert.Equal(new[] { 1, 2, 3 }, pages.Select(c => c.PageNo));
            Assert.All(pages, c => { Assert.Equal(3, c.TotalPages); Assert.Equal(ContentTypeEnum.Pdf, c.ContentTypeInfo); Assert.False(c.HideThumb); });
            Assert.True(root.HideThumb);
            Assert.StartsWith("Page 2/3", pages[1].GetDisplayText());

            Bitmap black = ThumbsImage.CreateThumbBitmapLEAD(pages[0], new Size(100, 100), null);
            Bitmap blank = ThumbsImage.CreateThumbBitmapLEAD(pages[1], new Size(100, 100), null);
            Assert.True(Brightness(black) < 0.1);
            Assert.True(Brightness(blank) > 0.9);
        }

        [Fact]
        public void BrokenPdfGetsNoPagesAndTheCorruptedThumbnailAndTheNextItemGoesOn()
        {
            // The file starts with a PDF header but has no valid body.
            File.WriteAllText(Path.Combine(dir, "broken.pdf"), "%PDF-1.4\nnot a pdf\n");
            File.WriteAllBytes(Path.Combine(dir, "good.pdf"), TestFiles.Pdf(false));
            string list = Path.Combine(dir, "list.evvedex");
            // The list names both files without folders, and they lie beside it.
            File.WriteAllText(list, "broken.pdf\r\ngood.pdf\r\n");
            Content root = new Content(list, null);

            List<Content> raised = TestFiles.Process(root);

            // The broken file is still raised but gets no pages, and the good file after it is
            // still processed and gives its single page.
            Content broken = root.Children[0], good = root.Children[1];
            Assert.Contains(broken, raised);
            Assert.Empty(broken.Children);
            Assert.Single(good.Children);
            Assert.Contains(good.Children[0], raised);

            Size size = new Size(100, 100);
            Bitmap thumb = ThumbsImage.CreateThumbBitmapLEAD(broken, size, null);
            Bitmap corrupted = ThumbsImage.CreateCorruptedBitmap(broken.Filename, 0, size);
            Assert.Equal(size, thumb.Size);
            // Every third pixel both ways must match the placeholder that CreateCorruptedBitmap
            // draws for the same file.
            for (int y = 0; y < size.Height; y += 3)
                for (int x = 0; x < size.Width; x += 3)
                    Assert.Equal(corrupted.GetPixel(x, y), thumb.GetPixel(x, y));
        }
    }
}
