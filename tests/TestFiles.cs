using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenroMex.Services;
using Xunit;

namespace FenroMex.Tests
{
    /// <summary>
    /// The tests' shared makers of files (written in the test, no test data) and the run of a
    /// content through ContentProcessor.
    /// </summary>
    public static class TestFiles
    {
        // A TIFF written by hand (libgdiplus writes one page only), a page per (width, height, grey): a grey
        // level gives an 8-bit page, -1 a white 1-bit CCITT G4 page (an all-white line is one V0 code, bit 1).
        public static byte[] Tiff(params (int Width, int Height, int Grey)[] pages)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0x002A4949);
            foreach (var p in pages)
            {
                int data = (int)ms.Position + 4;
                bool g4 = p.Grey < 0;
                byte[] pixels = g4 ? Enumerable.Repeat((byte)0xFF, p.Height / 8).Concat(new[] { (byte)(0xFF00 >> (p.Height % 8)) }).ToArray() : Enumerable.Repeat((byte)p.Grey, p.Width * p.Height).ToArray();
                w.Write(data + pixels.Length); // where this page's directory starts, after its pixels
                w.Write(pixels);
                w.Write((short)8);
                foreach (int[] tag in new[] { new[] { 256, 4, p.Width }, new[] { 257, 4, p.Height }, new[] { 258, 3, g4 ? 1 : 8 }, new[] { 259, 3, g4 ? 4 : 1 },
                                              new[] { 262, 3, g4 ? 0 : 1 }, new[] { 273, 4, data }, new[] { 277, 3, 1 }, new[] { 279, 4, pixels.Length } })
                {
                    w.Write((short)tag[0]); w.Write((short)tag[1]); w.Write(1); w.Write(tag[2]);
                }
            }
            w.Write(0);
            return ms.ToArray();
        }

        // A PDF written as text, one 200x200 page per entry: true draws the page black, false leaves it blank.
        public static byte[] Pdf(params bool[] black)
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

        // An image of one colour, PNG unless another format is given.
        public static byte[] Image(int width, int height, Color color, ImageFormat format = null)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(ms, format ?? ImageFormat.Png);
                return ms.ToArray();
            }
        }

        // A ZIP of the entries, each one's data bytes or ASCII text.
        public static byte[] Zip(params (string Name, object Data)[] entries)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
                    foreach (var e in entries)
                        using (Stream s = zip.CreateEntry(e.Name).Open())
                        {
                            byte[] data = e.Data as byte[] ?? Encoding.ASCII.GetBytes((string)e.Data);
                            s.Write(data, 0, data.Length);
                        }
                return ms.ToArray();
            }
        }

        // Serves each request on its own thread from 127.0.0.1 on a free port.
        public static HttpListener Serve(Action<HttpListenerContext> handle, out string url)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => { try { handle(c); c.Response.Close(); } catch { } });
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        // Runs the content through ContentProcessor with a real Downloader on a Control, as the viewer
        // does after starting the codecs; "during" runs while it works. Waits until the content is
        // reported and the processor is done; returns every content raised through OnDownloadFileEvent
        // (the root first gives its own page children).
        public static List<Content> Process(Content root, List<string> commands = null, Action<ContentProcessor> during = null)
        {
            LEADUtils.InitCodecs();
            List<Content> raised = new List<Content>();
            using (Control control = new Control())
            {
                IntPtr handle = control.Handle;
                Downloader downloader = new Downloader(control);
                ManualResetEvent rootDone = new ManualResetEvent(false);
                downloader.OnDownloadFileEvent += c => { lock (raised) raised.Add(c); if (c == root) rootDone.Set(); };
                if (commands != null)
                    downloader.OnCommandEvent += commands.Add;
                ContentProcessor processor = new ContentProcessor(downloader);
                processor.Process(root);
                if (during != null)
                    during(processor);
                Assert.True(rootDone.WaitOne(30000), "not reported");
                Assert.True(SpinWait.SpinUntil(() => !processor.Processing, 30000), "still processing");
            }
            return raised;
        }
    }
}
