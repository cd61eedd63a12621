/*
 * Runs each Content item on one background worker thread: it downloads the item, turns the local
 * file into child items by type, and walks those children depth-first. Process starts a run; any
 * earlier run is told to stop and is joined first, so only one worker uses the shared Downloader
 * at a time. Results go back through the Downloader's handlers. Command URLs go to
 * OnCommandHandler, and every finished item, including each page child as it is made, goes to
 * OnDownloadFileHandler. A run ends early once Stop is called or a newer run has replaced the
 * thread field. Each item is checked for this after it has been processed.
 */
namespace FenroMex.Services
{
    using Leadtools.Codecs;
    using Patagames.Pdf.Net;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Xsl;
    using FenroMex.Compression;
    using Patagames.Pdf;

    /// <summary>
    /// Owns at most one current worker thread. Dispose joins that thread, so disposing blocks until
    /// the running item tree has finished or reached its next stop check.
    /// </summary>
    public class ContentProcessor
    {
        #region construction
        /// <summary>
        /// Shared with every run: it downloads files, cancels downloads, and receives command and
        /// per-item callbacks. It is set once in the constructor and never replaced.
        /// </summary>
        private Downloader downloader;
        /// <summary>
        /// The thread of the newest run. InternalProcess compares it with Thread.CurrentThread, so
        /// a superseded run sees it has been replaced and stops. It is null before the first
        /// Process and after Dispose.
        /// </summary>
        private Thread thread;
        #endregion construction

        #region IDisposable Members
        public ContentProcessor(Downloader downloader)
        {
            // The stored instance is used from worker threads as well as from the caller, through
            // CancelDownload in Stop.
            this.downloader = downloader;
        }

        /// <summary>
        /// The finalizer passes false, so it never joins a thread. Joining from the finalizer
        /// thread could block finalization for the length of a whole download.
        /// </summary>
        ~ContentProcessor()
            => this.Dispose(false);

        public void Dispose()
        {
            // Joins the worker before finalization is suppressed, so the object cannot be
            // finalized while the caller still depends on the join.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose waits for the worker. After the join the field is cleared,
            // so a second Dispose does nothing.
            if (disposing && this.thread != null)
            {
                this.thread.Join();
                this.thread = null;
            }
        }
        #endregion IDisposable Members

        /// <summary>
        /// Set to true by DoProcess when a worker begins and back to false in its finally block. It
        /// tells whether some worker is in DoProcess, but not which one, and a superseded run that
        /// finishes late also sets it to false.
        /// </summary>
        public bool Processing { get; set; }

        #region INTERFACE

        /******************************/

        public void Process(Content content)
        {
            // Raises the stop flag and cancels the active download, so the previous run returns
            // from DownloadContent quickly and takes its stop path at the next check.
            Stop();

            // An earlier run, no longer the current thread, ends at its next stop check; the new one
            // waits for it, so the two never share the downloader. The flag is cleared once a run.
            Thread previous = this.thread;
            // The lambda captures the previous thread in a local. The worker therefore joins the
            // run it replaces, not whatever the field holds later.
            this.thread = new Thread(() => { previous?.Join(); this.DoProcess(content); })
            {
                // Background, so a run still in progress does not keep the process alive at
                // shutdown.
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            // Cleared only after the field points at the new thread. The old run still stops,
            // because its thread no longer matches the field even though the flag is now false.
            this._Stop = false;
            // Started last, so the closure and the field are both set before the worker can read
            // them.
            this.thread.Start();
        }

        /******************************/

        public void Stop()
        {
            // The flag is read only after an item's download and type handling are done, so a stop
            // takes effect between items and never in the middle of one.
            this._Stop = true; //melo bi ze ustaviti Process()
            // Stops a download in progress. Without this, a stop would wait for the whole current
            // file to arrive.
            this.downloader.CancelDownload();
        }

        /******************************/

        #endregion INTERFACE

        private bool _Stop = false;

        /******************************/

        private void DoProcess(Content content)
        {
            // Set on the worker thread, so callers polling Processing see it only after the thread
            // has begun running.
            this.Processing = true;

            // The finally resets the flag even when InternalProcess throws. Type handling catches
            // its own errors, but the download and handler calls are outside that catch.
            try
            {
                // The stop result is dropped here. It matters only inside the recursion, where it
                // halts the loop over siblings.
                this.InternalProcess(content);
            }
            finally
            {
                this.Processing = false;
            }
        }

        /******************************/

        private bool InternalProcess(Content content)
        {
            // Stays false unless some child run returns true. The value then travels up to every
            // parent loop so the whole walk unwinds.
            bool stop = false;

            Log.Add("ContentProcessor.Process: BEGIN: " + content.URL);

            // Items already marked Processed are skipped entirely, with no callback and no walk
            // into their children. Page children made by AddImageContent are marked this way, so
            // the walk returns at once for them.
            if (!content.Processed)
            {
                // An item with no URL produces no download and no children. It is still marked
                // processed and reported below.
                if (content.IsURLNull)
                {
                    // HideThumb is set for every item type that turns into children or carries no
                    // image of its own. Image and Pdf items keep their flag unless a page child is
                    // added.
                    content.HideThumb = true;
                }
                else
                {

                    // Commands are handed to the Downloader instead of being downloaded, and then
                    // follow the same mark-and-report steps as files.
                    if (content.IsCommand)
                    {
                        this.downloader.OnCommandHandler(content.URL);
                        content.HideThumb = true;
                    }
                    else
                    {

                        /* Download content */

                        this.downloader.DownloadContent(content);

                        /*   */

                        Log.Add(string.Format("ContentProcessor.Process: PROCESS: ContentType:{0} ContentTypeInfo:{1} Ext:{2} TempFilename:{3}",
                                             content.ContentType,
                                             content.ContentTypeInfo,
                                             content.Ext,
                                             content.TempFilename));

                        #region Process content.TempFilename

                            // One catch covers every type branch. A bad archive, XML, PDF or
                            // encrypted file is only logged, and the item is still marked
                            // processed and reported with whatever children were added before the
                            // failure.
                            try
                            {
                                // ContentTypeInfo is assumed to be filled in by DownloadContent.
                                // Types with no case here get no children and are only reported.
                                switch (content.ContentTypeInfo)
                                {
                                    #region Specific Types

                                    /******************************/

                                    case ContentTypeEnum.EvveDex:

                                        // Every line of the downloaded text file becomes a child,
                                        // in file order, including blank lines.
                                        using (StreamReader sr = File.OpenText(content.TempFilename))
                                        {
                                            string s;

                                            while ((s = sr.ReadLine()) != null)
                                            {
                                                // AddChild receives the raw line text. Any URL or
                                                // path in the line is used as it stands.
                                                content.AddChild(s);
                                            }

                                            sr.Close();
                                            sr.Dispose();
                                        }
                                        // The list itself has no thumbnail. Only its children can
                                        // show one.
                                        content.HideThumb = true;
                                        break;

                                    /******************************/

                                    case ContentTypeEnum.EvveDexCAB:
                                        {
                                            // Collects the full paths of the files that
                                            // ExtractToDir writes. This list is used as the
                                            // fallback when the archive carries no list file.
                                            var fileList = new System.Collections.Generic.List<string>();
                                            string localTemp = Utils.GetTempPath();
                                            // A new GUID per archive keeps files from different
                                            // archives, or from repeated runs, from overwriting
                                            // each other in the shared temp folder.
                                            string prefix = string.Format("VW{0}_", Guid.NewGuid());

                                            using (var zip = new Zip(content.TempFilename, Zip.Mode.Open))
                                            {
                                                // The temp directory is not created here, unlike the
                                                // Zip case below.
                                                zip.ExtractToDir(localTemp, null, true, prefix, fileList);
                                            }

                                            //evveDexList=Normalno pot; ce je, moramo lepo prebrat.
                                            string evveDexList = string.Format("{0}\\{1}_EvveDexList.EvveDex", localTemp, prefix);

                                            // Built by joining the temp path, the prefix and
                                            // "_EvveDexList.EvveDex" with a backslash. With the
                                            // prefix "VW<guid>_" the name becomes
                                            // "VW<guid>__EvveDexList.EvveDex", because the format
                                            // adds a second underscore.
                                            if (File.Exists(evveDexList))
                                            {
                                                // The list is read with code page 1250, not the
                                                // default encoding. Names are expected in that
                                                // encoding.
                                                using (var sr = new StreamReader(evveDexList, Encoding.GetEncoding(1250)))
                                                {
                                                    string fn;

                                                    while ((fn = sr.ReadLine()) != null)
                                                    {
                                                        // The list may name itself, and that entry is
                                                        // skipped so the list does not become its own child.
                                                        if (!string.Equals(fn, "_EvveDexList.EvveDex", StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            // Each listed name is turned into an extracted path
                                                            // by putting the same temp folder and prefix in
                                                            // front. For example, "a.pdf" becomes
                                                            // "<temp>\VW<guid>_a.pdf". The file is not checked
                                                            // for existence here.
                                                            content.AddChild(localTemp + "\\" + prefix + fn);

                                                        }
                                                    }

                                                    sr.Close();
                                                    sr.Dispose();
                                                }
                                            }
                                            else
                                            {
                                                //drugace vrjetno presinn odpremu in kar mamo v zip-u payamo naprej
                                                foreach (var fn in fileList)
                                                {
                                                    // With no list file, every extracted file becomes a
                                                    // child in the order that ExtractToDir reported it.
                                                    content.AddChild(fn);
                                                }
                                            }

                                            content.HideThumb = true;
                                            break;
                                        }

                                    /******************************/


                                    case ContentTypeEnum.Zip:
                                        {
                                            // Same as the EvveDexCAB fallback, but the archive is
                                            // never searched for a list file. Every extracted file
                                            // becomes a child.
                                            var fileList = new System.Collections.Generic.List<string>();

                                            using (var zip = new Zip(content.TempFilename, Zip.Mode.Open))
                                            {
                                                string localTemp = Utils.GetTempPath();

                                                // Creates the temp folder before extracting, so
                                                // extraction into a folder that does not exist yet
                                                // still works.
                                                if (!Directory.Exists(localTemp))
                                                {
                                                    Directory.CreateDirectory(localTemp);
                                                }

                                                // Unique per archive, so names from two archives
                                                // never collide in the temp folder.
                                                string prefix = string.Format("VW{0}_", Guid.NewGuid());

                                                // Runs inside the using block. The archive stays
                                                // open only while it is being extracted.
                                                zip.ExtractToDir(localTemp, null, true, prefix, fileList);
                                            }

                                            // Children are added after the archive is closed, so
                                            // none of them is processed while the archive file is
                                            // still open.
                                            foreach (var fn in fileList)
                                            {
                                                content.AddChild(fn);
                                            }

                                            content.HideThumb = true;
                                            break;
                                        }

                                    /******************************/

                                    case ContentTypeEnum.Image:
                                        {

                                            // A file is treated as TIFF when the MIME type is
                                            // image/tiff or the extension is .tif, both checked
                                            // case-insensitively. A ".tiff" extension with a
                                            // different MIME type does not match.
                                            bool isTiff = false;
                                            if (content.ContentType != null && content.ContentType.Equals("image/tiff", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                isTiff = true;
                                            }
                                            else if (content.Ext != null && content.Ext.Equals(".tif", StringComparison.InvariantCultureIgnoreCase))
                                                isTiff = true;

                                            // Only a TIFF is split into pages. Other images keep
                                            // their own thumbnail and get no page children.
                                            if (isTiff)
                                            {
                                                // pri TIFF dodajmo child-e oz. vsako stran ti je svoj content

                                                if (content.PageNo == 0 && content.Children.Count == 0)
                                                {
                                                    // Reads the image information from Filename, with
                                                    // the second argument true. Only TotalPages is used
                                                    // from the result.
                                                    using (CodecsImageInfo ci = LEADUtils.Codecs.GetInformation(content.Filename, true))
                                                    {
                                                        // A null result leaves the item with no page
                                                        // children, and it is shown as a single image.
                                                        if (ci != null)
                                                        {
                                                            // Pages are numbered from 1. A 3-page TIFF gives
                                                            // children with PageNo 1, 2 and 3, each with
                                                            // TotalPages 3.
                                                            for (int i = 1; i <= ci.TotalPages; i++)
                                                            {
                                                                // Unknown keeps the cloned ContentTypeInfo (Image),
                                                                // so each page child stays an image type.
                                                                AddImageContent(this.downloader, content, content.TempFilename, i, ci.TotalPages, ContentTypeEnum.Unknown);
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Runs for every image, TIFF or not. Any child without
                                            // a Filename gets its TempFilename, whether it was
                                            // added just now or before.
                                            for (int i = 0; i < content.Children.Count; i++)
                                            {
                                                if (string.IsNullOrEmpty(content.Children[i].Filename))
                                                {
                                                    content.Children[i].SetFilename(content.Children[i].TempFilename);
                                                }
                                            }
                                            break;
                                        }

                                    /******************************/

                                    case ContentTypeEnum.Pdf:

                                        // PageNo 0 marks an item that is not itself a page. The
                                        // children check stops a reprocessed item from being split
                                        // a second time.
                                        if (content.PageNo == 0 && content.Children.Count == 0)
                                        {
                                            // The document is disposed as soon as the pages are
                                            // counted. The page children only record page numbers
                                            // and share the parent's temp file.
                                            using (PdfDocument doc = PdfDocumentExtensions.LoadUnicode(content.Filename))
                                            {
                                                for (int i = 1; i <= doc.Pages.Count; i++)
                                                {
                                                    // Passes Pdf, so each child keeps the Pdf type even
                                                    // if the clone had something else.
                                                    AddImageContent(this.downloader, content, content.TempFilename, i, doc.Pages.Count, ContentTypeEnum.Pdf);
                                                }
                                            }
                                        }
                                        break;

                                    /******************************/

                                    case ContentTypeEnum.Xml:
                                        {

                                        #region XML

                                        // Holds the embedded stylesheet element that a local href
                                        // points to. It is null when there is no such element.
                                        XmlNode xslt = null;
                                        // True once an online stylesheet was tried, whether it
                                        // worked or failed. It then blocks every other XML
                                        // strategy below.
                                        bool xsltFound = false;
                                        // Tracks whether some strategy has produced, or found, a
                                        // result. The visualization search uses it to try the
                                        // unqualified layout before the namespaced one.
                                        bool kResult = false;

                                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                                        // The whole document is loaded into memory. Every strategy
                                        // below works on this single instance, and the transforms
                                        // use it as their input.
                                        doc.Load(content.Filename);

                                        // Looks only for an xml-stylesheet processing instruction
                                        // at document level, as a direct child of the root node.
                                        XmlNode n = doc.SelectSingleNode("/child::processing-instruction(\"xml-stylesheet\")");

                                        if (n != null)
                                        {
                                            // The instruction's value is plain text such as
                                            // type="text/xsl" href="#s1". It is searched for href=
                                            // before any parsing.
                                            string href = n.Value;
                                            if (href.IndexOf("href=") >= 0)
                                            {
                                                // Wrapping the value as "<pi " + value + "/>" turns
                                                // its pseudo-attributes into real XML attributes.
                                                // For type="text/xsl" href="#s1" this parses to an
                                                // element whose href attribute is "#s1".
                                                XmlElement el = (XmlElement)doc.ReadNode(XmlReader.Create(new StringReader("<pi " + n.Value + "/>")));
                                                href = el.GetAttribute("href");

                                                // A leading # means the stylesheet is inside this
                                                // document, and the text after it is an element id.
                                                // "#s1" becomes "s1".
                                                bool isLocal = href.StartsWith("#");
                                                if (isLocal)
                                                {
                                                    href = href.TrimStart(new char[] { '#' });
                                                }

                                                if (!string.IsNullOrEmpty(href))
                                                {
                                                    // Non-local hrefs are used only when they start with
                                                    // "http". Any other relative or file href is
                                                    // ignored, and the visualization search runs
                                                    // instead.
                                                    if (!isLocal)
                                                    {
                                                        //Transformacija z Online XSLT
                                                        if (href.StartsWith("http"))
                                                        {

                                                            // A failed download, compile or transform is only
                                                            // logged. Because xsltFound is still set, no other
                                                            // strategy is tried for this document.
                                                            try
                                                            {
                                                                //Preberi XSLT
                                                                var xslOnline = new System.Xml.Xsl.XslCompiledTransform();
                                                                // Load with a URI string fetches the stylesheet over
                                                                // the network, so this step blocks the worker for
                                                                // the length of the request.
                                                                xslOnline.Load(href);

                                                                //Transformiraj z novejsim XSLT v temp HTM
                                                                string tempFile = Utils.GetTempFile(".htm");

                                                                // The output is created fresh in a new temp .htm
                                                                // file, and FileShare.None keeps other readers out
                                                                // until the transform has finished.
                                                                using (var fileU = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                                {
                                                                    xslOnline.Transform(doc, null, fileU);

                                                                    fileU.Close();
                                                                }

                                                                // The generated HTML page becomes the child that is
                                                                // shown in place of the raw XML.
                                                                content.AddChild(tempFile);
                                                                content.HideThumb = true;
                                                                kResult = true;
                                                                xsltFound = true;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // Set here too, so an online stylesheet that fails
                                                                // to load does not fall through to the embedded or
                                                                // visualization handling.
                                                                xsltFound = true;
                                                                Log.Add("Content.Process.Transform: EXCEPTION: " + ex.Message);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {

                                                        // Matches elements by the qualified name
                                                        // xsl:stylesheet. An element that uses a different
                                                        // prefix for the XSLT namespace is not found.
                                                        XmlNodeList tags = doc.GetElementsByTagName("xsl:stylesheet");
                                                        for (int i = 0; i < tags.Count; i++)
                                                        {
                                                            xslt = tags[i];

                                                            //Ni nujno, da je stylesheet XSLT namen. V eDocumenti-ju je Visualization (.PDF) vseeno Stylesheet, ki nima namena pri XSLT
                                                            if (xslt != null && xslt.Name.Equals("xsl:stylesheet", StringComparison.InvariantCultureIgnoreCase))
                                                            {
                                                                // The id is compared case-insensitively with the
                                                                // href text taken after the #.
                                                                n = xslt.Attributes.GetNamedItem("id");
                                                                if (n != null && n.Value.Equals(href, StringComparison.InvariantCultureIgnoreCase))
                                                                {
                                                                    // Both spellings are removed from the node inside
                                                                    // the loaded document. The node's copy compiled
                                                                    // below, and the document being transformed,
                                                                    // therefore carry neither attribute.
                                                                    xslt.Attributes.RemoveNamedItem("id");
                                                                    xslt.Attributes.RemoveNamedItem("Id");
                                                                    // Leaves the loop with xslt still holding the match.
                                                                    // The first matching element wins.
                                                                    break;
                                                                }
                                                            }
                                                            // Reached only when a candidate does not match, so a
                                                            // loop that ends without a match leaves xslt null.
                                                            xslt = null;

                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // An embedded stylesheet is preferred. The Visualizations
                                        // search runs only when no stylesheet element matched.
                                        if (!xsltFound)
                                        {

                                            /***/

                                            if (xslt != null)
                                            {
                                                //xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" = default
                                                var xslC = new System.Xml.Xsl.XslCompiledTransform();

                                                var xsl2 = new System.Xml.XmlDocument();
                                                // The stylesheet element is copied into a new
                                                // document through its OuterXml, so it compiles on
                                                // its own and apart from the data document.
                                                xsl2.LoadXml(xslt.OuterXml);
                                                xslC.Load(xsl2);

                                                //Transformiraj z novejsim XSLT v temp HTM
                                                string tempFile = Utils.GetTempFile(".htm");

                                                using (var fileU = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                {
                                                    // The whole data document, stylesheet element
                                                    // included, is the transform input.
                                                    xslC.Transform(doc, null, fileU);

                                                    fileU.Close();
                                                }

                                                content.AddChild(tempFile);
                                                content.HideThumb = true;
                                                kResult = true;

                                            }
                                            else
                                            {
                                                /***/

                                                XmlNamespaceManager nsmgr = null;
                                                // Starts null. The first XPath then runs without a
                                                // namespace manager, which suits documents that use
                                                // no prefixes.
                                                XmlNodeList nodes = null;

                                                // Holds the element prefix used in the Content
                                                // lookup. After the second search matches, it
                                                // becomes "evvedex:".
                                                string strNameSpaceQTags = "";
                                                // Holds the default payload format. It is empty for
                                                // the unqualified layout, which means plain text,
                                                // and "Base64" for the namespaced one.
                                                string strNameSpaceQpdf = "";

                                                /***/

                                                if (!kResult)
                                                {
                                                    strNameSpaceQTags = "";
                                                    strNameSpaceQpdf = "";
                                                    // First layout: any element under a Visualizations
                                                    // element that is a child of the root, with no
                                                    // namespace.
                                                    nodes = doc.DocumentElement.SelectNodes("/*/Visualizations/*", nsmgr);
                                                    if (nodes != null && nodes.Count > 0)
                                                    {
                                                        // A match here skips the namespaced search. Its
                                                        // nodes are then read with no prefix.
                                                        kResult = true;
                                                    }
                                                }

                                                if (!kResult)
                                                {
                                                    // Second layout: the same search under a bound
                                                    // namespace. The prefix is local to this code and
                                                    // only has to match the XPath built below.
                                                    strNameSpaceQTags = "evvedex";
                                                    strNameSpaceQpdf = "";
                                                    nsmgr = new XmlNamespaceManager(doc.CreateNavigator().NameTable);
                                                    // Binds the prefix to a fixed namespace URI.
                                                    // Documents using any other URI for these elements
                                                    // do not match.
                                                    nsmgr.AddNamespace(strNameSpaceQTags, "http://eDokumenti.banka_torreria.si/TaltaDex");

                                                    // Builds
                                                    // "/evvedex:TaltaDex/evvedex:Vsebina/evvedex:Vizualizacija",
                                                    // and it resolves only through nsmgr.
                                                    nodes = doc.DocumentElement.SelectNodes(string.Format("/{0}:TaltaDex/{0}:Vsebina/{0}:Vizualizacija", strNameSpaceQTags), nsmgr);
                                                    if (nodes != null && nodes.Count > 0)
                                                    {
                                                        kResult = true;

                                                        // Payloads in this layout are decoded as Base64
                                                        // unless a text node's Format attribute says
                                                        // otherwise.
                                                        strNameSpaceQpdf = "Base64"; //Default ce ni podano v XML je Base64!!!
                                                    }

                                                }

                                                /***/

                                                if (kResult && nodes != null && nodes.Count > 0)
                                                {
                                                    if (!string.IsNullOrEmpty(strNameSpaceQTags))
                                                    {
                                                        // Turns "evvedex" into "evvedex:" so that the child
                                                        // lookup becomes "evvedex:Content". With the
                                                        // unqualified layout it stays just "Content".
                                                        strNameSpaceQTags += ":";
                                                    }

                                                    // Every visualization node is handled, so one
                                                    // document can add several children, one per node
                                                    // that has a Content element.
                                                    for (int i = 0; i < nodes.Count; i++)
                                                    {
                                                        // Nodes with no Content child are skipped without a
                                                        // log entry.
                                                        XmlNode xNode = nodes[i].SelectSingleNode(strNameSpaceQTags + "Content", nsmgr);

                                                        string strContentType = "";

                                                        if (xNode != null)
                                                        {
                                                            // MimeType is checked first, and ContentType is used
                                                            // only when MimeType is absent. With neither, the
                                                            // type stays empty and the payload is treated as
                                                            // non-text.
                                                            n = xNode.Attributes.GetNamedItem("MimeType");
                                                            if (n != null)
                                                            {
                                                                strContentType = n.InnerText;
                                                            }
                                                            else
                                                            {
                                                                n = xNode.Attributes.GetNamedItem("ContentType");
                                                                if (n != null)
                                                                {
                                                                    strContentType = n.InnerText;
                                                                }
                                                            }

                                                            if (strContentType.StartsWith("text"))
                                                            {
                                                                n = xNode.Attributes.GetNamedItem("Format");
                                                                if (n != null && !string.IsNullOrEmpty(n.InnerText))
                                                                {
                                                                    strNameSpaceQpdf = n.InnerText; //Base64 ali Plain Text
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Every non-text payload is decoded as Base64,
                                                                // whatever Format says. For example,
                                                                // MimeType="application/pdf" is always decoded.
                                                                strNameSpaceQpdf = "Base64"; //Vse kar ni text!
                                                            }

                                                            // The temp file extension comes from the MIME type.
                                                            // For example, a PDF type should give a file that
                                                            // PDF viewers recognise by its name.
                                                            string strExtPDF = Utils.ContentTypeToExt(strContentType);
                                                            string localPDF = Utils.GetTempFile(strExtPDF);
                                                            // The payload is the text of the Content element's
                                                            // first child. A Content element with no child node
                                                            // throws here, and the outer catch logs it.
                                                            string strB64PDF = xNode.FirstChild.InnerText;

                                                            byte[] kB64PDF = null;
                                                            // The format is compared case-insensitively, so
                                                            // "base64" also decodes. Any other value leaves the
                                                            // bytes null, and the text is used as it stands.
                                                            if (strNameSpaceQpdf.Equals("Base64", StringComparison.InvariantCultureIgnoreCase))
                                                            {
                                                                // Badly formed Base64 throws, and the outer catch
                                                                // logs it, which ends the handling of the remaining
                                                                // visualization nodes.
                                                                kB64PDF = Convert.FromBase64String(strB64PDF);
                                                            }

                                                            // An XSLT payload is not saved. It is compiled and
                                                            // applied to the document that carries it.
                                                            if (strContentType.Equals("text/xsl", StringComparison.InvariantCultureIgnoreCase))
                                                            {
                                                                //Transformacija z lokalno XSLT podano v XML-u
                                                                //xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" = default
                                                                var xslC = new System.Xml.Xsl.XslCompiledTransform();

                                                                var xsl2 = new System.Xml.XmlDocument();
                                                                // A plain-text stylesheet is parsed directly. A
                                                                // Base64 one is decoded as UTF-8 first.
                                                                if (kB64PDF == null)
                                                                {
                                                                    xsl2.LoadXml(strB64PDF);
                                                                }
                                                                else
                                                                {
                                                                    xsl2.LoadXml(Encoding.UTF8.GetString(kB64PDF));
                                                                }

                                                                xslC.Load(xsl2);

                                                                //Transformiraj z novejsim XSLT v temp HTM
                                                                string tempFile = Utils.GetTempFile(".htm");

                                                                using (var fileU = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                                {
                                                                    // The input is the whole document, so the stylesheet
                                                                    // sees the data together with its own encoded copy.
                                                                    xslC.Transform(doc, null, fileU);

                                                                    fileU.Close();
                                                                }

                                                                content.AddChild(tempFile);
                                                                content.HideThumb = true;
                                                                kResult = true;

                                                            }
                                                            else
                                                            {
                                                                //Shranimo Vizualicacijo
                                                                string strLocalPDF = Utils.GetTempFile(strExtPDF);
                                                                // Text that was not Base64 is written as UTF-8.
                                                                // Decoded bytes are written exactly as they are.
                                                                if (kB64PDF == null)
                                                                {
                                                                    File.AppendAllText(strLocalPDF, strB64PDF, Encoding.UTF8);
                                                                }
                                                                else
                                                                {
                                                                    File.WriteAllBytes(strLocalPDF, kB64PDF);
                                                                }

                                                                // The saved payload becomes the child, to be shown
                                                                // through its own extension and type.
                                                                content.AddChild(strLocalPDF);
                                                                content.HideThumb = true;
                                                                kResult = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            /***/

                                        }

                                        #endregion XML

                                        // Reached on every XML path, including the ones that
                                        // produced no child. The XML is then only marked processed
                                        // and reported.
                                        break;
                                        }

                                    /******************************/

                                    case ContentTypeEnum.DataCrypt:

                                        // Result code: 0 means success, 0xfffffffe means the
                                        // header did not match, and any other value is the Win32
                                        // error of the step that failed. It keeps 0xffffffff when
                                        // nothing failed and nothing finished, for example a
                                        // missing file.
                                        uint r = 0xffffffff; //invalid
                                        // The path of the decrypted file. It stays null unless the
                                        // stream decrypt step begins.
                                        string tempOut = null;

                                        // A missing file skips the whole branch, and nothing is
                                        // added.
                                        if (File.Exists(content.Filename))

                                            using (var f = new FileStream(content.Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                            {
                                                // The 16-byte header every input of this kind must
                                                // start with, compared byte for byte.
                                                var DataCrypt1Head =
                                                    new byte[] { 0x44, 0x61, 0x74, 0x61, 0x43, 0x72, 0x79, 0x70, 0x74, 0x00, 0xa5, 0xaa, 0xa5, 0xaa, 0xa5, 0xaa };

                                                var head = new byte[16];

                                                // A file shorter than 16 bytes is neither rejected
                                                // with 0xfffffffe nor decrypted. r keeps its
                                                // starting value.
                                                int c = f.Read(head, 0, head.Length);
                                                if (c == head.Length)
                                                {
                                                    bool checkHead = true;
                                                    for (int i = 0; i < c; i++)
                                                    {
                                                        if (head[i] != DataCrypt1Head[i])
                                                        {
                                                            checkHead = false;
                                                            break;
                                                        }
                                                    }

                                                    if (checkHead)
                                                    {
                                                        // The reader wraps the same stream. Each field below
                                                        // is read from where the header ended, and
                                                        // f.Position after the last field marks the start of
                                                        // the encrypted body.
                                                        using (var br = new BinaryReader(f))
                                                        {

                                                            // Only the value 1 is handled. Any other value
                                                            // leaves r at 0xffffffff and nothing is written.
                                                            uint isWord = br.ReadUInt32();
                                                            if (isWord == 1)
                                                            {
                                                                /// Certified
                                                                #region variable declaration
                                                                var hCertStore = IntPtr.Zero;
                                                                var pSignerCert = IntPtr.Zero;
                                                                var hUserKey = IntPtr.Zero;
                                                                var hAlgSig = IntPtr.Zero;
                                                                var hCryptProv = IntPtr.Zero;
                                                                // Set by CryptAcquireCertificatePrivateKey. The
                                                                // provider handle is released below only when this
                                                                // says the caller must release it.
                                                                bool isReleaseContext = false;
                                                                // Becomes true only after the session key has been
                                                                // decrypted, and it gates all the symmetric
                                                                // decryption below.
                                                                bool isOkToDecrypt = false;
                                                                bool isFinal = false;
                                                                #endregion variable declaration

                                                                // The fields must be read in this exact order and
                                                                // width. Each length prefix is an unsigned 32-bit
                                                                // count of the bytes that follow, and the encrypted
                                                                // body starts right after the last field.
                                                                var timeStamp = 
                                                                    DateTime.FromFileTime(br.ReadInt64());
                                                                uint certHashLength = br.ReadUInt32();
                                                                // The length is cast to int. A count above
                                                                // int.MaxValue would become negative and make
                                                                // ReadBytes throw.
                                                                var certHash = br.ReadBytes((int)certHashLength);
                                                                uint sessionKeyLength = br.ReadUInt32();
                                                                // Still encrypted with the certificate's public key.
                                                                // It is decrypted in place below, and afterwards the
                                                                // same array holds the symmetric key followed by the
                                                                // IV.
                                                                var sessionKey = br.ReadBytes((int)sessionKeyLength);

                                                                uint signatureLength = br.ReadUInt32();
                                                                byte[] signature = br.ReadBytes((int)signatureLength);

                                                                uint clientCertLength = br.ReadUInt32();
                                                                byte[] clientCert = br.ReadBytes((int)clientCertLength);

                                                                // Chooses the symmetric algorithm. The value 2
                                                                // selects the branch with a 24-byte key, and every
                                                                // other value selects AES-256.
                                                                uint dataCryptServerType = br.ReadUInt32();

                                                                uint dataCrpytClientLength = br.ReadUInt32();

                                                                uint dataCrpytServerLength = br.ReadUInt32();

                                                                // A fourth 32-bit value is read and discarded, only
                                                                // to reach the start of the body.
                                                                br.ReadUInt32();

                                                                /// get fingerprint
                                                                #region discover certificate handle and access private key
                                                                hCertStore = WinAPI.
                                                                    CertOpenSystemStore(IntPtr.Zero, "MY");
                                                                // Opens the current user's "MY" system store. On
                                                                // failure r takes the Win32 error, and every later
                                                                // step is skipped because their handles stay zero.
                                                                if (hCertStore == IntPtr.Zero)
                                                                {
                                                                    r = (uint)
                                                                            Marshal.GetLastWin32Error();
                                                                }
                                                                else
                                                                {
                                                                    #region search for certificate in store
                                                                    // Both handles start unallocated, so the finally
                                                                    // block frees only the ones that were really
                                                                    // allocated.
                                                                    GCHandle gch1 = new GCHandle(),
                                                                                gch2 = new GCHandle();
                                                                    try
                                                                    {
                                                                        // Pinned because the native find call reads the hash
                                                                        // through the blob's pointer, and the garbage
                                                                        // collector must not move the array during the call.
                                                                        gch1 = GCHandle.Alloc(certHash, GCHandleType.Pinned);
                                                                        WinAPI.CRYPTOAPI_BLOB cryptoapiBlob;
                                                                        cryptoapiBlob.cbData = certHashLength;
                                                                        cryptoapiBlob.pbData = gch1.AddrOfPinnedObject();
                                                                        // The blob struct is boxed and pinned as well,
                                                                        // because the find call takes a pointer to it.
                                                                        gch2 = GCHandle.Alloc(cryptoapiBlob, GCHandleType.Pinned);
                                                                        pSignerCert = WinAPI.CertFindCertificateInStore(hCertStore,
                                                                            0x00010001, // X509_ASN_ENCODING|PKCS_7_ ASN_ENCODING,
                                                                            0, // dwFindFlags
                                                                            0x00010000, // CERT_FIND_HASH
                                                                            gch2.AddrOfPinnedObject(),
                                                                            IntPtr.Zero);
                                                                    }
                                                                    finally
                                                                    {
                                                                        // The pins are released right after the search. The
                                                                        // certificate context found does not point into
                                                                        // these buffers.
                                                                        if (gch1.IsAllocated) gch1.Free();
                                                                        if (gch2.IsAllocated) gch2.Free();
                                                                    }

                                                                    // No certificate with this hash in the store ends
                                                                    // the certificate branch. r holds the error.
                                                                    if (pSignerCert == IntPtr.Zero)
                                                                    {
                                                                        r = (uint)Marshal.GetLastWin32Error();
                                                                    }
                                                                    else
                                                                    {
                                                                        #region access de private key
                                                                        /// 1. get handle to private key
                                                                        uint phKeySpec = 0;
                                                                        // Gets a provider handle and the key spec for the
                                                                        // certificate's private key. The spec decides the
                                                                        // provider parameter set next.
                                                                        if (!WinAPI.CryptAcquireCertificatePrivateKey(pSignerCert, 0,
                                                                            IntPtr.Zero, ref hCryptProv, ref phKeySpec, ref isReleaseContext))
                                                                        {
                                                                            r = (uint)Marshal.GetLastWin32Error();
                                                                        }
                                                                        else
                                                                        {
                                                                            switch (phKeySpec)
                                                                            {
#pragma warning disable CA1806 // Do not ignore method results
                                                                                case WinAPI.AT_KEYEXCHANGE:
                                                                                    // Use AT_KEYEXCHANGE.
                                                                                    WinAPI.CryptSetProvParam(hCryptProv, 32, null, 0);
                                                                                    break;

                                                                                case WinAPI.AT_SIGNATURE:
                                                                                    // Use AT_SIGNATURE.
                                                                                    WinAPI.CryptSetProvParam(hCryptProv, 33, null, 0);
                                                                                    break;
#pragma warning restore CA1806 // Do not ignore method results
                                                                            }

                                                                            /// 2. acquire the user's key to the session key using handle
                                                                            if (!WinAPI.CryptGetUserKey(hCryptProv, WinAPI.AT_KEYEXCHANGE, ref hUserKey))
                                                                            {
                                                                                // After this fails, no key handle exists, so only
                                                                                // the provider, certificate and store are released.
                                                                                r = (uint)
                                                                                        Marshal.GetLastWin32Error();
                                                                            }
                                                                            else
                                                                            {
                                                                                /// 3. decrypt session key
                                                                                isFinal = true;
                                                                                // Passed by reference. The decrypt call overwrites
                                                                                // it with the plaintext length, and the whole
                                                                                // sessionKey array is later used as key plus IV.
                                                                                uint isSessionKeyLength = sessionKeyLength;
                                                                                GCHandle gch3 = new GCHandle();

                                                                                try
                                                                                {
                                                                                    gch3 = GCHandle.Alloc(sessionKey, GCHandleType.Pinned);
                                                                                    if
                                                                                    (
                                                                                        !(
                                                                                            WinAPI.CryptDecrypt(
                                                                                                hUserKey,
                                                                                                IntPtr.Zero, // for hash
                                                                                                isFinal,
                                                                                                0, // CRYPT_OAEP --> N/A
                                                                                                gch3.AddrOfPinnedObject(),
                                                                                                ref isSessionKeyLength
                                                                                            )
                                                                                        )
                                                                                    )
                                                                                    {
                                                                                        // Freed here and checked again in the finally block,
                                                                                        // so the handle is never freed twice.
                                                                                        gch3.Free();
                                                                                        r = (uint)
                                                                                                Marshal.GetLastWin32Error();
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Reaching this means the array now holds the
                                                                                        // plaintext key material. The handles from this step
                                                                                        // are released before the body is decrypted.
                                                                                        isOkToDecrypt = true;
                                                                                    }
                                                                                }
                                                                                finally
                                                                                {
                                                                                    if (gch3.IsAllocated) { gch3.Free(); }
                                                                                }
                                                                            }
                                                                        }
                                                                        #endregion access de private key
                                                                    }

                                                                    #endregion search for certificate in store
                                                                }

                                                                #endregion discover certificate handle and access private key

                                                                // Release goes in reverse order of acquisition: the
                                                                // user key, then the provider (only if owned), then
                                                                // the certificate context, then the store. Each step
                                                                // runs only if its handle was set, so a failure at
                                                                // any step still frees what came before it.
                                                                if (hUserKey != IntPtr.Zero)
                                                                {
                                                                    WinAPI.CryptDestroyKey(hUserKey);
                                                                    hUserKey = IntPtr.Zero;
                                                                }
                                                                if (hCryptProv != IntPtr.Zero && isReleaseContext)
                                                                {
                                                                    WinAPI.CryptReleaseContext(hCryptProv, 0);
                                                                    hCryptProv = IntPtr.Zero;
                                                                }
                                                                if (pSignerCert != IntPtr.Zero)
                                                                {
                                                                    WinAPI.CertFreeCertificateContext(pSignerCert);
                                                                    pSignerCert = IntPtr.Zero;
                                                                }
                                                                if (hCertStore != IntPtr.Zero)
                                                                {
                                                                    WinAPI.CertCloseStore(hCertStore, 0);
                                                                    hCertStore = IntPtr.Zero;
                                                                }

                                                                /// decrypt de file
                                                                #region stream decrypt
                                                                if (isOkToDecrypt)
                                                                {
                                                                    // Reuses the same handle variables for the symmetric
                                                                    // provider and the imported key, starting from zero.
                                                                    // The cleanup at the end therefore only touches
                                                                    // handles acquired from here on.
                                                                    hCryptProv = IntPtr.Zero;
                                                                    hAlgSig = IntPtr.Zero;

                                                                    uint provType, aiKeyAlg, keyLength;
                                                                    string container;
                                                                    // Server type 2 gives provider type 12 with a
                                                                    // 24-byte key (0x18). Every other type gives the AES
                                                                    // provider with a 32-byte key. keyLength also splits
                                                                    // the decrypted session key into key bytes and IV
                                                                    // bytes.
                                                                    if (dataCryptServerType == 2)
                                                                    {
                                                                        provType = 12;
                                                                        container = null;
                                                                        aiKeyAlg = 0x6603; // CALG_3DES
                                                                        keyLength = 0x18;
                                                                    }
                                                                    else
                                                                    {
                                                                        provType = WinAPI.PROV_RSA_AES;
                                                                        container = null;
                                                                        aiKeyAlg = WinAPI.CALG_AES_256;
                                                                        keyLength = 32;
                                                                    }

                                                                    // Each of the next steps runs only if keyReady is
                                                                    // still true. The first failure stores its error in
                                                                    // r and skips the rest.
                                                                    bool keyReady = true;

                                                                    /// dobi prateža za zasebno simetrično šifriranje
                                                                    if (!WinAPI.CryptAcquireContext(ref hCryptProv, null, container,
                                                                                        provType,
                                                                                        0
                                                                                        ))
                                                                    {
                                                                        // When the default container is missing, the context
                                                                        // is retried with CRYPT_NEWKEYSET. Any other error
                                                                        // ends the decryption.
                                                                        if (Marshal.GetLastWin32Error() == unchecked((int)0x80090016))
                                                                        {
                                                                            /// NTE_BAD_KEYSET
                                                                            if (!WinAPI.CryptAcquireContext(ref hCryptProv, null, container,
                                                                                            provType,
                                                                                            WinAPI.CRYPT_NEWKEYSET
                                                                                            ))
                                                                            {
                                                                                r = (uint)
                                                                                        Marshal.GetLastWin32Error();
                                                                                keyReady = false;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            r = (uint)
                                                                                    Marshal.GetLastWin32Error();
                                                                            keyReady = false;
                                                                        }
                                                                    }

                                                                    /// pridobi simetrični ključ in ga shrani v prateža "hCryptProv"
                                                                    if (keyReady)
                                                                    {
                                                                        GCHandle gch4 = new GCHandle();
                                                                        try
                                                                        {
                                                                            // The blob header and the key size come first in the
                                                                            // import buffer, and the raw key bytes are appended
                                                                            // directly after them.
                                                                            uint sizeofAES256BLOB = (uint)
                                                                                Marshal.SizeOf(typeof(WinAPI.AES256BLOB));
                                                                            // For the AES branch the buffer is the struct size
                                                                            // plus 32 bytes. For the other branch it is the
                                                                            // struct size plus 24.
                                                                            byte[] aes256BLOBpluskey = new byte[sizeofAES256BLOB + keyLength];
                                                                            WinAPI.AES256BLOB aes256BLOB; aes256BLOB = default(WinAPI.AES256BLOB);
                                                                            aes256BLOB.hdr.bType = 8; // PLAINTEXTKEYBLOB (8)
                                                                            aes256BLOB.hdr.bVersion = 2; // CUR_BLOB_VERSION (2)
                                                                            aes256BLOB.hdr.reserved = 0;
                                                                            // The algorithm and size are taken from the branch
                                                                            // above, so this one struct layout serves both key
                                                                            // kinds.
                                                                            aes256BLOB.hdr.aiKeyAlg = aiKeyAlg;
                                                                            aes256BLOB.keySize = keyLength;

                                                                            IntPtr pAes256BLOB = IntPtr.Zero;
                                                                            try
                                                                            {
                                                                                // The struct is marshalled through unmanaged memory
                                                                                // to get its native byte layout. The copy then
                                                                                // writes those bytes to the front of the import
                                                                                // buffer.
                                                                                pAes256BLOB = Marshal.AllocHGlobal((int)sizeofAES256BLOB);
                                                                                Marshal.StructureToPtr(aes256BLOB, pAes256BLOB, true);
                                                                                Marshal.Copy(pAes256BLOB, aes256BLOBpluskey, 0, (int)sizeofAES256BLOB);
                                                                            }
                                                                            finally
                                                                            {
                                                                                if (pAes256BLOB != IntPtr.Zero)
                                                                                {
                                                                                    Marshal.FreeHGlobal(pAes256BLOB);
                                                                                }
                                                                            }

                                                                            // Copies the first keyLength bytes of the decrypted
                                                                            // session key behind the header. A session key
                                                                            // shorter than keyLength makes this throw.
                                                                            Array.Copy(sessionKey, 0, aes256BLOBpluskey, Marshal.SizeOf(typeof(WinAPI.AES256BLOB)), (int)keyLength);

                                                                            gch4 = GCHandle.Alloc(aes256BLOBpluskey, GCHandleType.Pinned);
                                                                            // Imports the plaintext key into the provider as a
                                                                            // non-exportable key, and the new handle goes into
                                                                            // hAlgSig.
                                                                            if (!WinAPI.CryptImportKey(
                                                                                hCryptProv,
                                                                                gch4.AddrOfPinnedObject(),
                                                                                sizeofAES256BLOB + keyLength,
                                                                                IntPtr.Zero, // not protected
                                                                                0, // non-exportable
                                                                                ref hAlgSig
                                                                            ))
                                                                            {
                                                                                gch4.Free();
                                                                                r = (uint)
                                                                                        Marshal.GetLastWin32Error();
                                                                                keyReady = false;
                                                                            }
                                                                        }
                                                                        finally
                                                                        {
                                                                            if (gch4.IsAllocated)
                                                                            {
                                                                                gch4.Free();
                                                                            }
                                                                        }
                                                                    }

                                                                    /// KP_IV
                                                                    if (keyReady)
                                                                    {
                                                                        GCHandle gch5 = new GCHandle();
                                                                        try
                                                                        {
                                                                            // The IV is every byte of sessionKey after the first
                                                                            // keyLength bytes. For the AES branch with a 48-byte
                                                                            // array that is 16 bytes.
                                                                            byte[] importedSessionKey = new byte[sessionKey.Length - keyLength];
                                                                            Array.Copy(sessionKey, (int)keyLength, importedSessionKey, 0, importedSessionKey.Length);
                                                                            gch5 = GCHandle.Alloc(importedSessionKey, GCHandleType.Pinned);
                                                                            // Sets the IV on the imported key. This must happen
                                                                            // before any data is decrypted.
                                                                            if (!WinAPI.CryptSetKeyParam(hAlgSig, WinAPI.KP_IV, gch5.AddrOfPinnedObject(), 0))
                                                                            {
                                                                                gch5.Free();
                                                                                r = (uint)
                                                                                        Marshal.GetLastWin32Error();
                                                                                keyReady = false;
                                                                            }
                                                                        }
                                                                        finally
                                                                        {
                                                                            if (gch5.IsAllocated)
                                                                            {
                                                                                gch5.Free();
                                                                            }
                                                                        }
                                                                    }

                                                                    /// decrypt stream
                                                                    #region this
                                                                    if (keyReady)
                                                                    {
                                                                        try
                                                                        {
                                                                            // The output gets the item's extension, so the
                                                                            // decrypted child keeps the type the original name
                                                                            // showed.
                                                                            tempOut = Utils.GetTempFile(content.Ext);
                                                                            using (var fileU = new FileStream(tempOut, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                                            {
                                                                                // Reset so that the body is decrypted in streaming
                                                                                // mode. Only the last chunk is passed as final.
                                                                                isFinal = false;
                                                                                bool decryptFailed = false;
                                                                                int streambufLength = 4096;
                                                                                var streambuf = new byte[streambufLength];

                                                                                // Starts counting from the end of the header fields,
                                                                                // so pos can be compared with the file length to
                                                                                // find the last chunk.
                                                                                int pos = (int)f.Position;
                                                                                do
                                                                                {
                                                                                    // Decrypts in 4096-byte pieces. For a 9000-byte file
                                                                                    // whose body starts at offset 200, the reads return
                                                                                    // 4096 (pos 4296), 4096 (pos 8392) and 608 (pos
                                                                                    // 9000, final).
                                                                                    uint sizeToDecrypt = (uint)f.Read(streambuf, 0, streambufLength);

                                                                                    pos += (int)sizeToDecrypt;
                                                                                    // Marks the chunk as final once pos reaches the file
                                                                                    // length, so the native call can remove padding on
                                                                                    // that chunk only.
                                                                                    isFinal = ((pos >= f.Length));

                                                                                    // Each chunk is pinned only for its own decrypt call
                                                                                    // and freed before the write.
                                                                                    GCHandle gch7 = GCHandle.Alloc(streambuf, GCHandleType.Pinned);
                                                                                    if
                                                                                    (
                                                                                        !(
                                                                                            WinAPI.CryptDecrypt(
                                                                                                hAlgSig,
                                                                                                IntPtr.Zero,
                                                                                                isFinal,
                                                                                                0, // CRYPT_OAEP --> N/A
                                                                                                gch7.AddrOfPinnedObject(),
                                                                                                ref sizeToDecrypt
                                                                                            )
                                                                                        )
                                                                                    )
                                                                                    {
                                                                                        if (gch7.IsAllocated) gch7.Free();
                                                                                        r = (uint)
                                                                                                Marshal.GetLastWin32Error();
                                                                                        // A failed chunk stops the loop. Everything written
                                                                                        // before it stays in the output file, but r keeps
                                                                                        // the error, so the file is not added as a child.
                                                                                        decryptFailed = true;
                                                                                        break;
                                                                                    }

                                                                                    if (gch7.IsAllocated) gch7.Free();

                                                                                    // Writes only the decrypted length, which on the
                                                                                    // final chunk can be shorter than what was read
                                                                                    // because padding was removed.
                                                                                    fileU.Write(streambuf, 0, (int)sizeToDecrypt);
                                                                                } while (!isFinal);

                                                                                fileU.Close();
                                                                                if (!decryptFailed)
                                                                                {
                                                                                    // Success is declared only when every chunk
                                                                                    // decrypted. This is the only place r becomes 0.
                                                                                    r = 0; /* signifying success */
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            // An I/O error here is logged, and r keeps its last
                                                                            // value, so no child is added.
                                                                            Log.Add("ContentProcessor.Process: EXCEPTION: " + ex.ToString());
                                                                        }
                                                                    }
                                                                    #endregion this

                                                                    // The key is destroyed before the provider context
                                                                    // is released.
                                                                    if (hAlgSig != IntPtr.Zero)
                                                                    {
                                                                        WinAPI.CryptDestroyKey(hAlgSig);
                                                                    }
                                                                    if (hCryptProv != IntPtr.Zero)
                                                                    {
                                                                        WinAPI.CryptReleaseContext(hCryptProv, 0);
                                                                    }
                                                                }
                                                                #endregion stream decrypt
                                                            }
                                                        }
                                                    }
                                                    else
                                                        r = 0xfffffffe; // no DataCrypt
                                                }

                                                // Closes the file stream whatever happened in the
                                                // branch above.
                                                f.Close();
                                            }/* using */

                                        // Adds the decrypted file only when every step succeeded
                                        // and the file exists on disk.
                                        if (r == 0 && File.Exists(tempOut))
                                        {
                                            #region this
                                            if (File.Exists(tempOut))
                                            {
                                                content.AddChild(tempOut);
                                                content.HideThumb = true;
                                            }
                                            #endregion this
                                        }
                                        break;

                                    /******************************/

                                    case ContentTypeEnum.UseParent:
                                        // Needs no work of its own. The item is only marked
                                        // processed and reported.
                                        break;

                                    /******************************/

                                    case ContentTypeEnum.MultiMedia:
                                        // Left as the downloaded file. The item is reported with
                                        // no children.
                                        break;

                                    /******************************/

                                    #endregion Specific Types
                                }

                            }
                            catch (Exception e)
                            {
                                // Only the message is logged. The item still falls through to be
                                // marked processed, so it is not tried again.
                                Log.Add("ContentProcessor.Process: EXCEPTION: " + e.Message);
                            }

                        #endregion Process content.TempFilename
                    }
                }

                // Set before the callback, so the handler and any later walk see the item as done,
                // and it is never processed again.
                content.Processed = true;

                // Reports the item once its children exist. The handler sees the full list for
                // archives, lists and transforms, but before any child has been processed.
                this.downloader.OnDownloadFileHandler(content);

                // The stop check runs once per item, after that item's own work. Both a Stop call
                // and a newer Process call make this run unwind.
                if (this._Stop || this.thread != Thread.CurrentThread)
                {
                    Log.Add("ContentProcessor.Process: END: STOP");
                    // Returning true makes every parent loop break too, so no sibling or ancestor
                    // continues.
                    return true; //stop processing, we probably clicked elsewhere
                }

                // Logs the number of direct children, not the size of the whole subtree.
                Log.Add("ContentProcessor.Process: END: Children.Count=" + content.Children.Count);

                /***/

                for (int i = 0; i < content.Children.Count; i++)
                {
                    // Index-based, so children that a nested run appends to this list while the
                    // loop runs are also visited.
                    Content ic = content.Children[i];
                    // Recurses depth-first, so a child's whole subtree is finished before its next
                    // sibling starts. Children already marked Processed return false at once.
                    stop = this.InternalProcess(ic);

                    // Only a stop result ends the loop early. Failures inside a child are logged,
                    // and the loop moves on.
                    if (stop)
                        break; //stopping child processing
                }/* for */
            }

            // Returns false after a full walk, or true when a child run was stopped.
            return stop;
        }

        /// <summary>
        /// Adds one page child of a multi-page file, with the page described only by its number and
        /// the shared temp file.
        /// </summary>
        private static void AddImageContent(Downloader dl, Content content, string tempFilename, int pageNo, int totalPages, ContentTypeEnum contentTypeInfo)
        {
            // Cloning copies the parent's URL, type and names. Only the page-specific fields are
            // overwritten below.
            var child = (Content)content.Clone();
            // Marked Processed so the recursive walk never downloads or splits a page again. The
            // child is handled only through the report below.
            child.Processed = true;
            // Each page shows its own thumbnail, while the parent's thumbnail is hidden a few
            // lines down.
            child.HideThumb = false;
            // Every page points at the same downloaded file, and the page number picks which page
            // of it to show.
            child.SetTempFilename(tempFilename);
            child.PageNo = pageNo;
            child.TotalPages = totalPages;
            // Unknown means keep the type copied from the parent. The TIFF path uses it, and the
            // PDF path passes Pdf explicitly.
            if (contentTypeInfo != ContentTypeEnum.Unknown)
            {
                child.ContentTypeInfo = contentTypeInfo;
            }

            // Clears any thumbnail copied from the parent, so each page does not reuse the
            // parent's image.
            child.ImageThumb = null;
            content.HideThumb = true;
            // Pages are added in the order the caller loops, which is ascending page number.
            content.Children.Add(child);

            // Each page is reported as soon as it is added, before the parent's own report in
            // InternalProcess.
            dl.OnDownloadFileHandler(child);
        }
    }
}
