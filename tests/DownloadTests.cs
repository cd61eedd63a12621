/*
 * These tests cover fetching and typing content. Downloader types local files in place and
 * downloads HTTP URLs from a local test server into temp files. A ContentProcessor run can be cut
 * short by Stop or by a new run. Content resolves names against its parent and supports clone,
 * clear and display text. DownloadProcessor reads response headers, including Content-Disposition
 * names with path parts, and ContentAnalyzer maps a name and MIME type to a type and extension.
 * Each test builds its own inputs and checks the Content fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenroMex.Services;
using Xunit;

namespace FenroMex.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void LocalFileIsTypedInPlaceAndAMissingOneIsIgnored()
        {
            LEADUtils.InitCodecs();
            // A unique relative name with an upper-case extension. The single byte is no real PNG,
            // so the Image type can come only from the name.
            string name = "h4local" + Guid.NewGuid().ToString("N") + ".PNG";
            File.WriteAllBytes(name, new byte[] { 1 });
            try
            {
                Downloader downloader = new Downloader(new Control());
                Content content = new Content(name, null);
                downloader.DownloadContent(content);
                // A local file is not copied: Filename is the given path. Ext is lower-cased to
                // ".png".
                Assert.Equal(name, content.Filename);
                Assert.Equal(ContentTypeEnum.Image, content.ContentTypeInfo);
                Assert.Equal(".png", content.Ext);

                Content missing = new Content("h4missing.pdf", null);
                // A file that does not exist is left untouched: no Filename, no Ext, type
                // NotDefined.
                downloader.DownloadContent(missing);
                Assert.Null(missing.Filename);
                Assert.Equal(ContentTypeEnum.NotDefined, missing.ContentTypeInfo);
                Assert.Null(missing.Ext);
            }
            finally
            {
                File.Delete(name);
            }
        }

        [Fact]
        public void HttpDownloadLandsInATempFileWithTheHeadersRead()
        {
            byte[] body = new byte[20000];
            new Random(5).NextBytes(body);
            string url;
            using (TestFiles.Serve(c =>
            {
                if (c.Request.Url.AbsolutePath == "/missing.pdf")
                {
                    c.Response.StatusCode = 404;
                    return;
                }
                c.Response.ContentType = "video/mp4";
                // An RFC 5987 filename* carrying "../../" and a percent-encoded UTF-8 "ï" (C3 AF).
                c.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''..%2F..%2Fclip%20n%C3%AF.MP4");
                c.Response.OutputStream.Write(body, 0, body.Length);
            }, out url))
            {
                // The path "get" has no extension, so the type has to come from the headers.
                Content content = new Content(url + "get?id=1", null);
                TestFiles.Process(content);
                Assert.Equal(200u, content.ResponseCode);
                Assert.Equal("video/mp4", content.ContentType);
                // The path parts are dropped and the name is decoded to "clip nï.MP4".
                Assert.Equal("clip n\u00ef.MP4", content.OriginalFilename);
                Assert.Equal(ContentTypeEnum.MultiMedia, content.ContentTypeInfo);
                Assert.Equal(".mp4", content.Ext);
                // The saved file takes the lower-cased extension from that name and holds the
                // exact body.
                Assert.EndsWith(".mp4", content.Filename);
                Assert.Equal(body, File.ReadAllBytes(content.Filename));

                // The handler returns 404 with no body: the code is recorded and no file is set.
                Content missing = new Content(url + "missing.pdf", null);
                new Downloader(new Control()).DownloadContent(missing);
                Assert.Equal(404u, missing.ResponseCode);
                Assert.Null(missing.Filename);
            }
        }

        [Fact]
        public void StopCancelsASlowDownload()
        {
            ManualResetEvent started = new ManualResetEvent(false);
            string url;
            using (TestFiles.Serve(c =>
            {
                // 200 chunks of 1000 bytes, 50 ms apart, take about 10 s in all. started is set
                // after the third chunk.
                c.Response.ContentLength64 = 200 * 1000;
                for (int i = 0; i < 200; i++)
                {
                    c.Response.OutputStream.Write(new byte[1000], 0, 1000);
                    c.Response.OutputStream.Flush();
                    if (i == 2)
                        started.Set();
                    Thread.Sleep(50);
                }
            }, out url))
            {
                Stopwatch watch = new Stopwatch();
                Content content = new Content(url + "slow.bin", null);
                // The third argument gets the running processor. It waits until data is flowing,
                // then starts the clock and calls Stop.
                TestFiles.Process(content, null, processor =>
                {
                    Assert.True(started.WaitOne(10000));
                    watch.Start();
                    processor.Stop();
                });
                // Stop has to end the run within 5 s, well before the roughly 10 s full transfer
                // would finish.
                Assert.True(watch.ElapsedMilliseconds < 5000, "took " + watch.ElapsedMilliseconds);
                // the part written is not taken for the content's file
                Assert.InRange(new FileInfo(content.TempFilename).Length, 1, 100000);
                Assert.Null(content.Filename);
            }
        }

        [Fact]
        public void StopOrANewRunEndsTheRunInProgress()
        {
            LEADUtils.InitCodecs();
            string dir = Directory.CreateDirectory("DownloadTests_" + Guid.NewGuid().ToString("N")).Name;
            ManualResetEvent started = new ManualResetEvent(false);
            string url;
            using (TestFiles.Serve(c =>
            {
                // No Content-Length this time, and started is set as soon as the first chunk is
                // flushed.
                for (int i = 0; i < 200; i++)
                {
                    c.Response.OutputStream.Write(new byte[1000], 0, 1000);
                    c.Response.OutputStream.Flush();
                    started.Set();
                    Thread.Sleep(50);
                }
            }, out url))
            {
                File.WriteAllBytes(Path.Combine(dir, "a.png"), TestFiles.Image(10, 10, System.Drawing.Color.Red));
                List<Content> raised = new List<Content>();
                Downloader downloader = new Downloader(new Control());
                downloader.OnDownloadFileEvent += c => { lock (raised) raised.Add(c); };

                // A new run while a line of the list downloads, then Stop: the earlier list goes no
                // further than that line, the new one no further than itself.
                ContentProcessor processor = new ContentProcessor(downloader);
                Content list = new Content(Path.Combine(dir, "b.evvedex"), null);
                // The earlier list names the slow URL first and then a.png, resolved against dir.
                File.WriteAllText(list.URL, url + "slow.bin\r\na.png\r\n");
                Content next = new Content(Path.Combine(dir, "a.evvedex"), null);
                File.WriteAllText(next.URL, "a.png\r\n");
                processor.Process(list);
                Assert.True(started.WaitOne(10000));
                processor.Process(next);
                processor.Stop();
                processor.Dispose();
                // Raised order: the first list, its slow child, then the second list. Neither
                // a.png is raised: the first list never got past its slow line, and Stop ended the
                // new run before its child.
                Assert.Equal(new[] { list, list.Children[0], next }, raised);
            }
            Utils.RemoveFolder(dir);
        }

        [Fact]
        public void CommandsReachOnCommandEventAndGetNoThumb()
        {
            // Both the "-" and "/" prefixes mark a command.
            foreach (string command in new[] { "-cmd", "/cmd" })
            {
                List<string> commands = new List<string>();
                Content content = new Content(command, null);
                TestFiles.Process(content, commands);
                Assert.Equal(new[] { command }, commands);
                Assert.True(content.HideThumb);
            }
        }

        [Fact]
        public void ContentResolvesNamesAgainstItsParentAndCopies()
        {
            Content parent = new Content("http://127.0.0.1/list.evvedex", null);
            parent.SetFilename(Utils.GetTempFile(".evvedex"));
            parent.OriginalFilename = "list.evvedex";
            // The ";0xabc" suffix is cut, and the relative name resolves against the folder of the
            // parent's downloaded Filename, not against its http URL.
            Content child = parent.AddChild("page.png;0xabc");
            Assert.Equal(Path.Combine(Path.GetDirectoryName(parent.Filename), "page.png"), child.URL);
            Assert.Same(parent, child.Parent);
            // URLs, commands, drive paths and UNC paths are kept as given.
            foreach (string kept in new[] { "http://h/a.pdf", "-cmd", "/cmd", "C:\\a.png", "\\\\srv\\a.png" })
                Assert.Equal(kept, parent.AddChild(kept).URL);
            // The ";0x" suffix is cut even when there is no parent.
            Assert.Equal("a.png", new Content("a.png;0x1", null).URL);

            child.SetFilename(child.URL);
            child.PageNo = 2;
            child.TotalPages = 3;
            child.ContentType = "image/png";
            child.ContentTypeInfo = ContentTypeEnum.Image;
            child.Ext = ".png";
            child.HideThumb = true;
            // Display text is "Page n/total", a newline, then the parent's OriginalFilename.
            Assert.Equal("Page 2/3\nlist.evvedex", child.GetDisplayText());
            Content file = new Content("x", null);
            file.SetFilename(Utils.GetTempFile(".tif"));
            // Without page data the text shows "Page 1/1" and the file's own name.
            Assert.Equal("Page 1/1\n" + Path.GetFileName(file.Filename), file.GetDisplayText());
            // A Content with a null URL displays as an empty string.
            Assert.Equal("", new Content(null, null).GetDisplayText());

            // A clone keeps the same Parent and all the fields checked below, but gets no
            // children.
            Content clone = child.Clone();
            Assert.Same(parent, clone.Parent);
            Assert.Empty(clone.Children);
            Assert.Equal(new object[] { child.URL, child.Filename, child.TempFilename, 2, "image/png", ContentTypeEnum.Image, ".png", true },
                new object[] { clone.URL, clone.Filename, clone.TempFilename, clone.PageNo, clone.ContentType, clone.ContentTypeInfo, clone.Ext, clone.HideThumb });

            // Clear empties the parent's Children and also resets each child: URL, Parent,
            // Filename, HideThumb and type.
            parent.Clear();
            Assert.Empty(parent.Children);
            Assert.True(child.IsURLNull && child.Parent == null && child.Filename == null && !child.HideThumb);
            Assert.Equal(ContentTypeEnum.NotDefined, child.ContentTypeInfo);
        }

        [Fact]
        public void ResponseHeadersGiveTheTypeAndASanitizedName()
        {
            LEADUtils.InitCodecs();
            Func<string, string, Content> parse = (url, headers) =>
            {
                // The stale ContentType shows that Process replaces the field: with no headers it
                // becomes null.
                Content c = new Content(url, null) { ContentType = "stale/type" };
                DownloadProcessor.Process(c, 200, headers);
                return c;
            };
            // With no headers, the type comes from the ".pdf" in the URL path.
            Content c1 = parse("http://127.0.0.1/get/doc.pdf", null);
            Assert.Equal(new object[] { null, null, ContentTypeEnum.Pdf, ".pdf" }, new object[] { c1.ContentType, c1.OriginalFilename, c1.ContentTypeInfo, c1.Ext });

            // Header names match case-insensitively; the ".pdf" extension comes from the MIME
            // type.
            Content c2 = parse("http://127.0.0.1/get", "HTTP/1.1 200 OK\r\ncontent-type: application/pdf\r\n\r\n");
            Assert.Equal(new object[] { "application/pdf", null, ContentTypeEnum.Pdf, ".pdf" }, new object[] { c2.ContentType, c2.OriginalFilename, c2.ContentTypeInfo, c2.Ext });

            // The "..\..\" path is dropped and "<" and ">" become spaces. The name's ".ZIP"
            // decides the type, over both text/plain and the URL's .pdf.
            Content c3 = parse("http://127.0.0.1/get.pdf", "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"..\\..\\ev<i>l.ZIP\"\r\n\r\n");
            Assert.Equal(new object[] { "text/plain", "ev i l.ZIP", ContentTypeEnum.Zip, ".zip" }, new object[] { c3.ContentType, c3.OriginalFilename, c3.ContentTypeInfo, c3.Ext });

            // filename* wins over filename; "../" is dropped and "%20" and "%C3%A9" decode to "b
            // é.xml".
            Content c4 = parse("http://127.0.0.1/get.pdf", "Content-Disposition: inline; filename=\"a.pdf\"; filename*=UTF-8''..%2Fb%20%C3%A9.xml\r\n");
            Assert.Equal(new object[] { "b \u00e9.xml", ContentTypeEnum.Xml }, new object[] { c4.OriginalFilename, c4.ContentTypeInfo });

            // An unquoted value is percent-decoded too. %22 gives a quote, which becomes a space,
            // and the last extension, .png, sets the type.
            Content c5 = parse("http://127.0.0.1/get.pdf", "Content-Disposition: attachment; filename=x.pdf%22.png\r\n");
            Assert.Equal(new object[] { "x.pdf .png", ContentTypeEnum.Image, ".png" }, new object[] { c5.OriginalFilename, c5.ContentTypeInfo, c5.Ext });

            // a value ends where the next parameter begins
            Content c6 = parse("http://127.0.0.1/get", "Content-Disposition: attachment; filename=\"scan.tif\"; size=5\r\n");
            Assert.Equal(new object[] { "scan.tif", ContentTypeEnum.Image, ".tif" }, new object[] { c6.OriginalFilename, c6.ContentTypeInfo, c6.Ext });
            // filename* wins even when it comes before filename.
            Content c7 = parse("http://127.0.0.1/get", "Content-Disposition: attachment; filename*=UTF-8''a%20b.pdf; filename=\"a.pdf\"\r\n");
            Assert.Equal(new object[] { "a b.pdf", ContentTypeEnum.Pdf, ".pdf" }, new object[] { c7.OriginalFilename, c7.ContentTypeInfo, c7.Ext });
        }

        [Fact]
        public void ContentTypingRules()
        {
            LEADUtils.InitCodecs();
            // Each case is the name or URL, the MIME type, the expected type and the expected
            // extension. Query strings are ignored and extensions are lower-cased. "a.bin" typed
            // as PDF keeps ".bin". ".TIFF" becomes ".tif". An octet-stream GIF is typed by its
            // name. text/plain maps to Unknown with ".txt". A zip type with no name gives no
            // extension.
            var cases = new[]
            {
                Tuple.Create("a.txt.DataCrypt", (string)null, ContentTypeEnum.DataCrypt, ".txt"),
                Tuple.Create("l.EvveDex", "application/zip", ContentTypeEnum.EvveDex, ".evvedex"),
                Tuple.Create("p.cab", "application/zip", ContentTypeEnum.EvveDexCAB, ".cab"),
                Tuple.Create("http://h/get/a%20b.ZIP?x=a.pdf", (string)null, ContentTypeEnum.Zip, ".zip"),
                Tuple.Create("http://h/get", "application/x-zip-compressed", ContentTypeEnum.Zip, (string)null),
                Tuple.Create("a.bin", "application/pdf", ContentTypeEnum.Pdf, ".bin"),
                Tuple.Create("http://h/get", "application/pdf", ContentTypeEnum.Pdf, ".pdf"),
                Tuple.Create("doc", "text/xml; charset=utf-8", ContentTypeEnum.Xml, ".xml"),
                Tuple.Create("scan", "image/tiff", ContentTypeEnum.Image, ".tif"),
                Tuple.Create("scan.TIFF", (string)null, ContentTypeEnum.Image, ".tif"),
                Tuple.Create("pic.GIF", "application/octet-stream", ContentTypeEnum.Image, ".gif"),
                Tuple.Create("song.mp3", "audio/mpeg", ContentTypeEnum.MultiMedia, ".mp3"),
                Tuple.Create("note.txt", "text/plain", ContentTypeEnum.Unknown, ".txt"),
                Tuple.Create("note", "text/plain", ContentTypeEnum.Unknown, ".txt"),
            };
            foreach (var c in cases)
            {
                string ext;
                ContentTypeEnum type = ContentAnalyzer.GetContentTypeInfo(c.Item1, c.Item2, out ext);
                // The input and both results are joined into one string, so a failure shows which
                // case broke.
                Assert.Equal(c.Item1 + " " + c.Item3 + " " + c.Item4, c.Item1 + " " + type + " " + ext);
            }
        }
    }
}
