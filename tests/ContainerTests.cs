/*
 * These tests check how container files become child Content items: .evvedex lists, .cab and .zip
 * archives, multi-page TIFFs, and XML files with stylesheets or embedded visualizations. Broken
 * containers must be logged without stopping the items after them. Each test builds its fixtures
 * in a private folder through Write or WriteZip, hands a root Content to TestFiles.Process, then
 * inspects root.Children. Some tests also check the list of raised items that TestFiles.Process
 * returns, or the commands list passed to it. The constructor initializes the codecs and Dispose
 * deletes the folder, once per test, because xUnit makes a new instance for every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FenroMex.Tests
{
    public class ContainerTests : IDisposable
    {
        // relative to the current directory: a path beginning with "/" would be read as a command
        private string dir = Directory.CreateDirectory("ContainerTests_" + Guid.NewGuid().ToString("N")).Name;

        public ContainerTests()
        {
            // xUnit calls the constructor again for each test, so the codecs are initialized
            // before every one.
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
            File.WriteAllBytes(file, TestFiles.Zip(entries));
            return file;
        }

        private static string B64(string s)
        {
            // UTF-8 then Base64, the encoding the Visualization tests put inside a Content element
            // when no Format is given.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        [Fact]
        public void EvveDexListGivesOneChildALine()
        {
            // A second folder outside dir, so that one line of the list is an absolute path.
            string other = Utils.GetTempPathExport();
            try
            {
                string full = Path.Combine(other, "full.txt");
                File.WriteAllText(full, "b");
                Write("near.txt", "a");
                // The list has a relative name, an absolute path and a command, with CRLF line
                // endings and a trailing newline. Only three children are expected, so the empty
                // text after the last CRLF gives no child.
                Content root = new Content(Write("list.evvedex", "near.txt\r\n" + full + "\r\n-print\r\n"), null);
                List<string> commands = new List<string>();

                TestFiles.Process(root, commands);

                // "near.txt" is resolved against the list's own folder, the absolute path is kept
                // as it is, and "-print" stays a bare command.
                Assert.Equal(new[] { Path.Combine(dir, "near.txt"), full, "-print" }, root.Children.Select(c => c.URL));
                Assert.Equal(Path.Combine(dir, "near.txt"), root.Children[0].Filename);
                Assert.Equal(full, root.Children[1].Filename);
                Assert.Equal(new[] { "-print" }, commands);
                // Both the list itself and the command child are hidden from thumbnails.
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
            // The .cab name holds zip bytes; ContentTypingRules shows that the ".cab" extension
            // alone picks EvveDexCAB. The list puts b.txt first and names itself in between.
            Content listed = new Content(WriteZip("listed.cab", ("a.txt", "a"), ("b.txt", "b"),
                ("_EvveDexList.EvveDex", "b.txt\r\n_EvveDexList.EvveDex\r\na.txt\r\n")), null);
            TestFiles.Process(listed);
            // Two children in the list's order, "b" then "a": the line naming the list file gives
            // no child.
            Assert.Equal(new[] { "b", "a" }, listed.Children.Select(c => File.ReadAllText(c.Filename)));
            Assert.True(listed.HideThumb);

            // Without a list, every extracted file becomes a child in archive order, including the
            // one in the sub folder.
            Content plain = new Content(WriteZip("plain.cab", ("a.txt", "a"), ("sub/b.txt", "b")), null);
            TestFiles.Process(plain);
            Assert.Equal(new[] { "a", "b" }, plain.Children.Select(c => File.ReadAllText(c.Filename)));
        }

        [Fact]
        public void ZipGivesEveryFileAndATiffInsideIsSplitIntoPages()
        {
            // A three-page TIFF and a text file packed into one zip.
            Content root = new Content(WriteZip("pack.zip", ("scan.tif", TestFiles.Tiff((8, 8, 0), (8, 8, 100), (8, 8, 200))), ("note.txt", "n")), null);

            List<Content> raised = TestFiles.Process(root);

            // One child per archive entry: the TIFF is typed Image and the text file Unknown.
            Assert.Equal(2, root.Children.Count);
            Content tiff = root.Children[0];
            Assert.Equal(ContentTypeEnum.Image, tiff.ContentTypeInfo);
            Assert.Equal(ContentTypeEnum.Unknown, root.Children[1].ContentTypeInfo);
            // The TIFF gets one child per page, numbered from 1, and each page's display text
            // starts with "Page n/total".
            Assert.Equal(new[] { 1, 2, 3 }, tiff.Children.Select(c => c.PageNo));
            Assert.StartsWith("Page 2/3", tiff.Children[1].GetDisplayText());
            // Every page child also appears in the list of items raised during processing.
            Assert.All(tiff.Children, c => Assert.Contains(c, raised));
            Assert.True(tiff.HideThumb);
        }

        [Fact]
        public void XmlStylesheetEmbeddedOrOverHttpGivesTheTransformedHtml()
        {
            // {0} is the attribute slot: id="view" for the copy embedded in the document, nothing
            // for the copy served over HTTP.
            const string xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"{0}>" +
                "<xsl:template match=\"/\"><html><body>Hello <xsl:value-of select=\"doc/name\"/></body></html></xsl:template></xsl:stylesheet>";
            // href="#view" points at the stylesheet element inside the same document through its
            // id.
            Content embedded = new Content(Write("embedded.xml", "<?xml version=\"1.0\"?><?xml-stylesheet type=\"text/xsl\" href=\"#view\"?>" +
                "<doc><name>Ana</name>" + string.Format(xsl, " id=\"view\"") + "</doc>"), null);

            string url;
            Content remote;
            // Both files are processed inside the using block, so the local server is still up
            // when the remote stylesheet at url + "view.xsl" is fetched.
            using (TestFiles.Serve(c =>
            {
                byte[] body = Encoding.UTF8.GetBytes(string.Format(xsl, ""));
                c.Response.ContentType = "text/xsl";
                c.Response.OutputStream.Write(body, 0, body.Length);
            }, out url))
            {
                remote = new Content(Write("remote.xml", "<?xml version=\"1.0\"?><?xml-stylesheet type=\"text/xsl\" href=\"" + url + "view.xsl\"?>" +
                    "<doc><name>Bor</name></doc>"), null);
                TestFiles.Process(embedded);
                TestFiles.Process(remote);
            }

            // Each XML gives exactly one child, the HTML made by its transform, which holds the
            // name from that document.
            Assert.Contains("Hello Ana", File.ReadAllText(embedded.Children.Single().Filename));
            Assert.Contains("Hello Bor", File.ReadAllText(remote.Children.Single().Filename));
            // The transformed output is saved with the .htm extension.
            Assert.EndsWith(".htm", remote.Children[0].Filename);
        }

        [Fact]
        public void XmlVisualizationsOfEveryDialectBecomeChildren()
        {
            // A plain Visualizations element holding a Base64 PDF under its MimeType.
            Content viz = new Content(Write("viz.xml", "<doc><Visualizations><V><Content MimeType=\"application/pdf\">" +
                Convert.ToBase64String(TestFiles.Pdf(false)) + "</Content></V></Visualizations></doc>"), null);
            // The BKeDoc dialect uses its own namespace and the Vsebina/Vizualizacija element
            // names.
            Content bke = new Content(Write("bke.xml", "<BKeDoc xmlns=\"http://eDokumenti.mellarel.si/BKeDoc\"><Vsebina><Vizualizacija>" +
                "<Content MimeType=\"text/plain\">" + B64("bke text") + "</Content></Vizualizacija></Vsebina></BKeDoc>"), null);
            // TaltaDex: Base64 unless Format says otherwise; text/xsl is applied to the document itself
            string styled = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:t=\"http://eDokumenti.banka_torreria.si/TaltaDex\" exclude-result-prefixes=\"t\">" +
                "<xsl:template match=\"/\"><p>Styled <xsl:value-of select=\"count(//t:Vizualizacija)\"/></p></xsl:template></xsl:stylesheet>";
            // Three Vizualizacija elements. The styled one counts all of them, so "Styled 3" shows
            // the stylesheet ran over the whole document and not only over its own element.
            Content talta = new Content(Write("talta.xml", "<TaltaDex xmlns=\"http://eDokumenti.banka_torreria.si/TaltaDex\"><Vsebina>" +
                "<Vizualizacija><Content MimeType=\"text/plain\">" + B64("talta text") + "</Content></Vizualizacija>" +
                "<Vizualizacija><Content MimeType=\"text/xsl\">" + B64(styled) + "</Content></Vizualizacija>" +
                "<Vizualizacija><Content MimeType=\"text/plain\" Format=\"Text\">plain talta</Content></Vizualizacija></Vsebina></TaltaDex>"), null);

            TestFiles.Process(viz);
            TestFiles.Process(bke);
            TestFiles.Process(talta);

            Content pdf = viz.Children.Single();
            Assert.Equal(ContentTypeEnum.Pdf, pdf.ContentTypeInfo);
            // The PDF child in turn gets a single child of its own.
            Assert.Single(pdf.Children);
            Assert.Equal("bke text", File.ReadAllText(bke.Children.Single().Filename));
            // Children follow document order. The XML declaration that the transform writes is
            // stripped so the three texts compare directly.
            Assert.Equal(new[] { "talta text", "<p>Styled 3</p>", "plain talta" },
                talta.Children.Select(c => File.ReadAllText(c.Filename).Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "").Trim()));
        }

        [Fact]
        public void BrokenZipAndXmlAreLoggedAndTheNextItemGoesOn()
        {
            // Starts with "PK" so the file looks like a zip but cannot be read as one; the XML
            // below is not well formed.
            Write("broken.zip", "PK not a zip");
            Write("broken.xml", "<doc><unclosed></doc>");
            Write("after.txt", "x");
            Content root = new Content(Write("list.evvedex", "broken.zip\r\nbroken.xml\r\nafter.txt\r\n"), null);
            // Splitting on the marker gives one more piece than there are matches: a log with two
            // exception entries splits into 3. A missing log counts as 1, so before and after
            // compare the same way.
            Func<int> logged = () => File.Exists(Log.Filename) ? File.ReadAllText(Log.Filename).Split(new[] { "Process: EXCEPTION" }, StringSplitOptions.None).Length : 1;
            int before = logged();

            List<Content> raised = TestFiles.Process(root);

            // All three children are still raised even though two of them fail.
            Assert.All(root.Children, c => Assert.Contains(c, raised));
            Assert.Empty(root.Children[0].Children);
            Assert.Empty(root.Children[1].Children);
            // Exactly two new exception entries, one for each broken file. The broken files get no
            // children, and processing goes on to after.txt.
            Assert.Equal(before + 2, logged());
        }
    }
}
