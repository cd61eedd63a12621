using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FenroMex.Services;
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

        // A PDF written as text, one 200x200 page per entry: true draws the page black, false leaves it blank.
        public static byte[] MakePdf(params bool[] black)
        {
            List<string> objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            for (int i = 0; i < black.Length; i++)
            {
                string s = black[i] ? "0 0 0 rg 0 0 200 200 re f" : "";
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents " + (objs.Count + 2) + " 0 R >>");
                objs.Add("<< /Length " + s.Length + " >>\nstream\n" + s + "\nendstream");
            }
            objs[1] = "<< /Type /Pages /Count " + black.Length + " /Kids [" + string.Join(" ", black.Select((b, i) => (3 + 2 * i) + " 0 R")) + "] >>";
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objs.Count; i++)
            {
                xref.Append(pdf.Length.ToString("D10")).Append(" 00000 n \n");
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            string trailer = "trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + pdf.Length + "\n%%EOF\n";
            return Encoding.ASCII.GetBytes(pdf.ToString() + xref + trailer);
        }

        // Runs the content through ContentProcessor with a real Downloader, as the viewer does; returns
        // every content raised through OnDownloadFileEvent (the root first gives its own page children).
        public static List<Content> Process(Content root, List<string> commands = null)
        {
            List<Content> raised = new List<Content>();
            ManualResetEvent rootDone = new ManualResetEvent(false);
            Downloader downloader = new Downloader(null);
            downloader.OnDownloadFileEvent += c => { lock (raised) raised.Add(c); if (c == root) rootDone.Set(); };
            if (commands != null) downloader.OnCommandEvent += c => commands.Add(c);
            ContentProcessor processor = new ContentProcessor(downloader);
            processor.Process(root);
            Assert.True(rootDone.WaitOne(30000));
            Assert.True(SpinWait.SpinUntil(() => !processor.Processing, 30000));
            return raised;
        }

        private static double Brightness(Bitmap bmp)
        {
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
            File.WriteAllBytes(file, MakePdf(true, false, true));
            Content root = new Content(file, null);

            List<Content> pages = Process(root).Where(c => c != root).ToList();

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
            File.WriteAllText(Path.Combine(dir, "broken.pdf"), "%PDF-1.4\nnot a pdf\n");
            File.WriteAllBytes(Path.Combine(dir, "good.pdf"), MakePdf(false));
            string list = Path.Combine(dir, "list.evvedex");
            File.WriteAllText(list, "broken.pdf\r\ngood.pdf\r\n");
            Content root = new Content(list, null);

            List<Content> raised = Process(root);

            Content broken = root.Children[0], good = root.Children[1];
            Assert.Contains(broken, raised);
            Assert.Empty(broken.Children);
            Assert.Single(good.Children);
            Assert.Contains(good.Children[0], raised);

            Size size = new Size(100, 100);
            Bitmap thumb = ThumbsImage.CreateThumbBitmapLEAD(broken, size, null);
            Bitmap corrupted = ThumbsImage.CreateCorruptedBitmap(broken.Filename, 0, size);
            Assert.Equal(size, thumb.Size);
            for (int y = 0; y < size.Height; y += 3)
                for (int x = 0; x < size.Width; x += 3)
                    Assert.Equal(corrupted.GetPixel(x, y), thumb.GetPixel(x, y));
        }
    }
}
