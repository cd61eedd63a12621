using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FenroMex.Tests
{
    public class ContainerTests : IDisposable
    {
        // relative to the current directory: a path beginning with "/" would be read as a command
        private string dir = Directory.CreateDirectory("ContainerTests_" + Guid.NewGuid().ToString("N")).Name;

        public ContainerTests()
        {
            LEADUtils.InitCodecs();
        }

        public void Dispose()
        {
            Utils.RemoveFolder(dir);
        }

        private string Write(string name, string text)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        // entries' data: bytes or ASCII text
        private string WriteZip(string name, params (string Name, object Data)[] entries)
        {
            string file = Path.Combine(dir, name);
            using (ZipArchive zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (Stream s = zip.CreateEntry(e.Name).Open())
                    {
                        byte[] data = e.Data as byte[] ?? Encoding.ASCII.GetBytes((string)e.Data);
                        s.Write(data, 0, data.Length);
                    }
            return file;
        }

        // An uncompressed 8x8 grey TIFF of the given pages, written by hand (libgdiplus cannot add frames).
        private static byte[] MakeTiff(int pages)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(new byte[] { 0x49, 0x49, 42, 0 });
            w.Write(8);
            for (int i = 0; i < pages; i++)
            {
                int data = (int)ms.Position + 2 + 9 * 12 + 4;
                w.Write((short)9);
                foreach (int[] e in new[] { new[] { 256, 3, 8 }, new[] { 257, 3, 8 }, new[] { 258, 3, 8 }, new[] { 259, 3, 1 }, new[] { 262, 3, 1 },
                    new[] { 273, 4, data }, new[] { 277, 3, 1 }, new[] { 278, 3, 8 }, new[] { 279, 4, 64 } })
                {
                    w.Write((short)e[0]);
                    w.Write((short)e[1]);
                    w.Write(1);
                    w.Write(e[2]);
                }
                w.Write(i == pages - 1 ? 0 : data + 64);
                w.Write(Enumerable.Repeat((byte)(i * 100), 64).ToArray());
            }
            return ms.ToArray();
        }

        private static string B64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        [Fact]
        public void EvveDexListGivesOneChildALine()
        {
            string other = Utils.GetTempPathExport();
            try
            {
                string full = Path.Combine(other, "full.txt");
                File.WriteAllText(full, "b");
                Write("near.txt", "a");
                Content root = new Content(Write("list.evvedex", "near.txt\r\n" + full + "\r\n-print\r\n"), null);
                List<string> commands = new List<string>();

                PdfTests.Process(root, commands);

                Assert.Equal(new[] { Path.Combine(dir, "near.txt"), full, "-print" }, root.Children.Select(c => c.URL));
                Assert.Equal(Path.Combine(dir, "near.txt"), root.Children[0].Filename);
                Assert.Equal(full, root.Children[1].Filename);
                Assert.Equal(new[] { "-print" }, commands);
                Assert.True(root.HideThumb && root.Children[2].HideThumb);
            }
            finally
            {
                Utils.RemoveFolder(other);
            }
        }

        [Fact]
        public void CabChildrenFollowItsListElseEveryExtractedFile()
        {
            Content listed = new Content(WriteZip("listed.cab", ("a.txt", "a"), ("b.txt", "b"),
                ("_EvveDexList.EvveDex", "b.txt\r\n_EvveDexList.EvveDex\r\na.txt\r\n")), null);
            PdfTests.Process(listed);
            Assert.Equal(new[] { "b", "a" }, listed.Children.Select(c => File.ReadAllText(c.Filename)));
            Assert.True(listed.HideThumb);

            Content plain = new Content(WriteZip("plain.cab", ("a.txt", "a"), ("sub/b.txt", "b")), null);
            PdfTests.Process(plain);
            Assert.Equal(new[] { "a", "b" }, plain.Children.Select(c => File.ReadAllText(c.Filename)));
        }

        [Fact]
        public void ZipGivesEveryFileAndATiffInsideIsSplitIntoPages()
        {
            Content root = new Content(WriteZip("pack.zip", ("scan.tif", MakeTiff(3)), ("note.txt", "n")), null);

            List<Content> raised = PdfTests.Process(root);

            Assert.Equal(2, root.Children.Count);
            Content tiff = root.Children[0];
            Assert.Equal(ContentTypeEnum.Image, tiff.ContentTypeInfo);
            Assert.Equal(ContentTypeEnum.Unknown, root.Children[1].ContentTypeInfo);
            Assert.Equal(new[] { 1, 2, 3 }, tiff.Children.Select(c => c.PageNo));
            Assert.StartsWith("Page 2/3", tiff.Children[1].GetDisplayText());
            Assert.All(tiff.Children, c => Assert.Contains(c, raised));
            Assert.True(tiff.HideThumb);
        }

        [Fact]
        public void XmlStylesheetEmbeddedOrOverHttpGivesTheTransformedHtml()
        {
            const string xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"{0}>" +
                "<xsl:template match=\"/\"><html><body>Hello <xsl:value-of select=\"doc/name\"/></body></html></xsl:template></xsl:stylesheet>";
            Content embedded = new Content(Write("embedded.xml", "<?xml version=\"1.0\"?><?xml-stylesheet type=\"text/xsl\" href=\"#view\"?>" +
                "<doc><name>Ana</name>" + string.Format(xsl, " id=\"view\"") + "</doc>"), null);

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = http.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(string.Format(xsl, ""));
                        ctx.Response.ContentType = "text/xsl";
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            Content remote = new Content(Write("remote.xml", "<?xml version=\"1.0\"?><?xml-stylesheet type=\"text/xsl\" href=\"http://127.0.0.1:" + port + "/view.xsl\"?>" +
                "<doc><name>Bor</name></doc>"), null);
            try
            {
                PdfTests.Process(embedded);
                PdfTests.Process(remote);
            }
            finally
            {
                http.Close();
            }

            Assert.Contains("Hello Ana", File.ReadAllText(embedded.Children.Single().Filename));
            Assert.Contains("Hello Bor", File.ReadAllText(remote.Children.Single().Filename));
            Assert.EndsWith(".htm", remote.Children[0].Filename);
        }

        [Fact]
        public void XmlVisualizationsOfEveryDialectBecomeChildren()
        {
            Content viz = new Content(Write("viz.xml", "<doc><Visualizations><V><Content MimeType=\"application/pdf\">" +
                Convert.ToBase64String(PdfTests.MakePdf(false)) + "</Content></V></Visualizations></doc>"), null);
            Content bke = new Content(Write("bke.xml", "<BKeDoc xmlns=\"http://eDokumenti.mellarel.si/BKeDoc\"><Vsebina><Vizualizacija>" +
                "<Content MimeType=\"text/plain\">" + B64("bke text") + "</Content></Vizualizacija></Vsebina></BKeDoc>"), null);
            // TaltaDex: Base64 unless Format says otherwise; text/xsl is applied to the document itself
            string styled = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:t=\"http://eDokumenti.banka_torreria.si/TaltaDex\" exclude-result-prefixes=\"t\">" +
                "<xsl:template match=\"/\"><p>Styled <xsl:value-of select=\"count(//t:Vizualizacija)\"/></p></xsl:template></xsl:stylesheet>";
            Content talta = new Content(Write("talta.xml", "<TaltaDex xmlns=\"http://eDokumenti.banka_torreria.si/TaltaDex\"><Vsebina>" +
                "<Vizualizacija><Content MimeType=\"text/plain\">" + B64("talta text") + "</Content></Vizualizacija>" +
                "<Vizualizacija><Content MimeType=\"text/xsl\">" + B64(styled) + "</Content></Vizualizacija>" +
                "<Vizualizacija><Content MimeType=\"text/plain\" Format=\"Text\">plain talta</Content></Vizualizacija></Vsebina></TaltaDex>"), null);

            PdfTests.Process(viz);
            PdfTests.Process(bke);
            PdfTests.Process(talta);

            Content pdf = viz.Children.Single();
            Assert.Equal(ContentTypeEnum.Pdf, pdf.ContentTypeInfo);
            Assert.Single(pdf.Children);
            Assert.Equal("bke text", File.ReadAllText(bke.Children.Single().Filename));
            Assert.Equal(new[] { "talta text", "<p>Styled 3</p>", "plain talta" },
                talta.Children.Select(c => File.ReadAllText(c.Filename).Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "").Trim()));
        }

        [Fact]
        public void BrokenZipAndXmlAreLoggedAndTheNextItemGoesOn()
        {
            Write("broken.zip", "PK not a zip");
            Write("broken.xml", "<doc><unclosed></doc>");
            Write("after.txt", "x");
            Content root = new Content(Write("list.evvedex", "broken.zip\r\nbroken.xml\r\nafter.txt\r\n"), null);
            Func<int> logged = () => File.Exists(Log.Filename) ? File.ReadAllText(Log.Filename).Split(new[] { "Process: EXCEPTION" }, StringSplitOptions.None).Length : 1;
            int before = logged();

            List<Content> raised = PdfTests.Process(root);

            Assert.All(root.Children, c => Assert.Contains(c, raised));
            Assert.Empty(root.Children[0].Children);
            Assert.Empty(root.Children[1].Children);
            Assert.Equal(before + 2, logged());
        }
    }
}
