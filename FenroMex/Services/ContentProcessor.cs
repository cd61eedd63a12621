/*
 * Runs a background walk over a tree of Content items: each item is downloaded through the shared
 * downloader, then expanded by its content type into child items, and the walk then recurses
 * depth-first into those children. The expansion can produce lines of a list file, entries of an
 * archive, pages of a TIFF or PDF, views taken from or rendered out of XML, or a decrypted copy of
 * an encrypted file. Process signals Stop and starts one worker thread per request, so each new
 * request supersedes the previous walk. The old worker notices either the stop flag or that the
 * thread field no longer names it. Every item that has not yet been processed is marked Processed
 * and reported through the downloader's file handler, whether or not its expansion succeeded.
 */
namespace FenroMex.Services
{
    using Patagames.Pdf.Net;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml;
    using System.Xml.Xsl;

    /// <summary>
    /// Holds at most one current worker thread at a time. A run counts as current only while the
    /// thread field still refers to it, and that check is how superseded runs wind down.
    /// </summary>
    public class ContentProcessor
    {
        /// <summary>
        /// Used for downloading, for running command URLs, for cancelling a download in progress,
        /// and for reporting each finished item back to the caller.
        /// </summary>
        private Downloader downloader;
        /// <summary>
        /// Thread of the most recent Process call. InternalProcess compares it with
        /// Thread.CurrentThread to decide whether its run is still the current one.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Set by Stop and cleared by Process just before a new worker starts. The worker reads it
        /// after each item is finished.
        /// </summary>
        private bool _Stop;

        /// <summary>
        /// Stop calls into the downloader, so it must be non-null before the first Process or Stop
        /// call.
        /// </summary>
        public ContentProcessor(Downloader downloader)
        {
            this.downloader = downloader;
        }

        /// <summary>
        /// Only calls Dispose(false), which does nothing, so finalization never joins the worker
        /// thread.
        /// </summary>
        ~ContentProcessor()
        {
            Dispose(false);
        }

        /// <summary>
        /// Blocks until the current worker returns. It does not call Stop, so unless Stop was
        /// called first it waits for the whole walk to finish.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the latest thread is joined here. Each earlier thread is already joined by the
            // worker that replaced it, at the start of that worker's lambda.
            if (disposing && thread != null)
            {
                thread.Join();
                thread = null;
            }
        }

        /// <summary>
        /// True while a worker is inside DoProcess. It is reset in a finally block, so it also
        /// falls back to false after an exception.
        /// </summary>
        public bool Processing { get; set; }

        /// <summary>
        /// Returns at once. The walk of the content and all its descendants runs on a new
        /// background thread.
        /// </summary>
        public void Process(Content content)
        {
            // Raises the flag and cancels the active download, so a running walk leaves its
            // current download early and ends at its next stop check.
            Stop();

            // An earlier run, no longer the current thread, ends at its next stop check; the new one
            // waits for it, so the two never share the downloader. The flag is cleared once a run.
            Thread previous = thread;
            // The previous thread is copied into a local before the field is overwritten. This
            // makes the lambda join that exact thread rather than whatever the field holds later.
            Thread processThread = new Thread(() => { if (previous != null) previous.Join(); DoProcess(content); });
            // A background thread does not keep the process alive when the application exits in
            // the middle of a walk.
            processThread.IsBackground = true;
            processThread.Priority = ThreadPriority.Normal;
            // The field is assigned before Start. This way the new worker passes its own identity
            // check from its very first item, and the old worker already sees a mismatch.
            thread = processThread;
            // Clearing the flag here can hide it from an old run that has not yet checked it. That
            // run still stops, because the thread field no longer names it, which is why both
            // conditions are tested.
            _Stop = false;
            processThread.Start();
        }

        /// <summary>
        /// Does not wait for the worker. Processing may stay true until the worker reaches its next
        /// check after finishing the current item.
        /// </summary>
        public void Stop()
        {
            _Stop = true;
            // Cancelling lets a blocking DownloadContent call return early instead of delaying the
            // stop until the transfer ends.
            downloader.CancelDownload();
        }

        /// <summary>
        /// Entry point of the worker thread. It brackets the recursive walk with the Processing
        /// flag.
        /// </summary>
        private void DoProcess(Content content)
        {
            Processing = true;
            try
            {
                InternalProcess(content);
            }
            finally
            {
                Processing = false;
            }
        }

        /// <summary>
        /// Processes one item, then recurses into its children in order. It returns true only when
        /// the run was stopped or superseded, and that true makes every caller up the recursion
        /// break out of its own child loop too.
        /// </summary>
        private bool InternalProcess(Content content)
        {
            // Stays false unless a child's recursion reports a stop.
            bool bRes = false;

            Log.Add("ContentProcessor.Process: BEGIN: " + content.URL);
            Log.Add(string.Format("ContentProcessor.Process: STATE: URL={0}, ParentURL={1}, Filename={2}, TempFilename={3}, ContentType={4}, ContentTypeInfo={5}, Ext={6}", content.URL, (content.Parent != null ? content.Parent.URL : null), content.Filename, content.TempFilename, content.ContentType, content.ContentTypeInfo, content.Ext));
            // Items that are already processed are skipped entirely: no download, no event and no
            // recursion. The page clones made by AddImageContent are skipped this way, because
            // they were reported when they were created.
            if (!(content.Processed))
            {
                // An item without a URL gets no download. It is still marked processed and
                // reported below.
                if (content.IsURLNull)
                {
                    content.HideThumb = true;
                }
                else if (content.IsCommand)
                {
                    // Command URLs are handed to the downloader's command handler instead of being
                    // fetched, and they produce no children.
                    downloader.OnCommandHandler(content.URL);
                    content.HideThumb = true;
                }
                else
                {
                    //nalaganje vsebine
                    downloader.DownloadContent(content);
                    // Logs whether Filename exists after the download, and its length. The length
                    // is -1 when the file is missing.
                    Log.Add(string.Format("ContentProcessor.Process: FINAL CLASSIFICATION: URL={0}, Filename={1}, TempFilename={2}, ContentType={3}, ContentTypeInfo={4}, Ext={5}, Exists={6}, Length={7}", content.URL, content.Filename, content.TempFilename, content.ContentType, content.ContentTypeInfo, content.Ext, File.Exists(content.Filename), (File.Exists(content.Filename) ? new FileInfo(content.Filename).Length : -1)));

                    // One catch covers every expansion branch. A failure in any branch is only
                    // logged, and the item is still marked processed and reported.
                    try
                    {
                        // The branch is chosen by ContentTypeInfo as it stands after the download.
                        // Values that are not listed fall through and add no children.
                        switch (content.ContentTypeInfo)
                        {
                            case ContentTypeEnum.EvveDex:
                                // Reads the downloaded temp file and turns every line, including
                                // empty ones, into a child exactly as written.
                                using (StreamReader sr = File.OpenText(content.TempFilename))
                                {
                                    string s;
                                    while ((s = sr.ReadLine()) != null)
                                    {
                                        content.AddChild(s);
                                    }

                                    sr.Close();
                                    sr.Dispose();
                                }
                                // A container item hides its own thumbnail so that only its
                                // children are shown.
                                content.HideThumb = true;
                                break;
                            case ContentTypeEnum.EvveDexCAB:
                                {
                                    List<string> extractFileList = new List<string>();
                                    string tempPath = Utils.GetTempPath();
                                    // A GUID prefix keeps repeated extractions into the shared
                                    // temp folder from overwriting each other. An example prefix
                                    // is "VW<guid>_".
                                    string prefix = string.Format("VW{0}_", Guid.NewGuid());
                                    using (Compression.Zip zip = new Compression.Zip(content.TempFilename, Compression.Zip.Mode.Open, null))
                                    {
                                        zip.ExtractToDir(tempPath, null, true, prefix, extractFileList);
                                    }

                                    // Built as tempPath, a backslash, the prefix, then
                                    // "_EvveDexList.EvveDex". With the prefix "VW<guid>_" the name
                                    // becomes "VW<guid>__EvveDexList.EvveDex", so the underscore
                                    // appears twice.
                                    string s2 = string.Format("{0}\\{1}_EvveDexList.EvveDex", tempPath, prefix);

                                    // When the archive holds no list file, every extracted file
                                    // becomes a child, in extraction order.
                                    if (File.Exists(s2))
                                    {
                                        // The list file is read with code page 1250 rather than
                                        // the reader's default encoding.
                                        using (StreamReader sr = new StreamReader(s2, System.Text.Encoding.GetEncoding(1250)))
                                        {
                                            string s;
                                            while ((s = sr.ReadLine()) != null)
                                            {
                                                // The list may name itself. That entry is skipped so
                                                // the list file is not added as a child.
                                                if (!s.Equals("_EvveDexList.EvveDex", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    // Each listed name is joined to the temp folder with
                                                    // the same prefix as the list file. For example,
                                                    // "a.pdf" becomes tempPath\VW<guid>_a.pdf.
                                                    content.AddChild(tempPath + "\\" + prefix + s);
                                                }
                                            }

                                            sr.Close();
                                            sr.Dispose();
                                        }
                                    }
                                    else
                                    {
                                        foreach (string s in extractFileList)
                                        {
                                            content.AddChild(s);
                                        }
                                    }
                                    content.HideThumb = true;
                                }
                                break;
                            // A plain archive: every extracted file becomes a child. Unlike the
                            // EvveDex archive branch, this one first creates the temp folder if it
                            // is missing.
                            case ContentTypeEnum.Zip:
                                {
                                    List<string> extractFileList = new List<string>();

                                    using (Compression.Zip zip = new Compression.Zip(content.TempFilename, Compression.Zip.Mode.Open, null))
                                    {
                                        string tempPath = Utils.GetTempPath();
                                        // Checked inside the using block, before extraction, so
                                        // ExtractToDir always finds the target folder.
                                        if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
                                        string prefix = string.Format("VW{0}_", Guid.NewGuid());

                                        zip.ExtractToDir(tempPath, null, true, prefix, extractFileList);
                                    }

                                    foreach (string s in extractFileList)
                                    {
                                        content.AddChild(s);
                                    }
                                    content.HideThumb = true;
                                }
                                break;
                            case ContentTypeEnum.Image:
                                //tipicno gre za prvo stran
                                {
                                    // TIFF is recognised either by the MIME type or by the ".tif"
                                    // extension, both compared case-insensitively. A ".tiff"
                                    // extension alone does not match.
                                    bool tiff = false;
                                    if (content.ContentType != null && content.ContentType.Equals("image/tiff", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        tiff = true;
                                    }
                                    else if (content.Ext != null && content.Ext.Equals(".tif", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        tiff = true;
                                    }

                                    if (tiff)
                                    {
                                        // Only a top-level item (page 0) that has no children yet
                                        // is split into pages. This prevents adding the pages
                                        // twice when the item is seen again.
                                        if (content.PageNo == 0 && (content.Children.Count == 0))
                                        {
                                            // Page information is read from Filename, while each
                                            // page clone is given the TempFilename.
                                            using (Leadtools.Codecs.CodecsImageInfo leadInfo = LEADUtils.Codecs.GetInformation(content.Filename, true))
                                            {
                                                if (leadInfo != null)
                                                {
                                                    // Pages are numbered from 1. For example, a
                                                    // three-page TIFF produces clones for pages 1, 2 and
                                                    // 3, each with TotalPages 3.
                                                    for (int i = 1; i <= leadInfo.TotalPages; i++)
                                                    {
                                                        // Passing Unknown leaves each clone's
                                                        // ContentTypeInfo as it was cloned from the parent.
                                                        AddImageContent(downloader, content, content.TempFilename, i, leadInfo.TotalPages, ContentTypeEnum.Unknown);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Applies to every image item, not only TIFFs: any child
                                    // without a Filename takes its TempFilename as its Filename.
                                    for (int i = 0; i < content.Children.Count; i++)
                                    {
                                        if (string.IsNullOrEmpty(content.Children[i].Filename)) content.Children[i].SetFilename(content.Children[i].TempFilename);
                                    }
                                }

                                break;
                            case ContentTypeEnum.Pdf:
                                //tipicno gre za prvo stran
                                if (content.PageNo == 0 && (content.Children.Count == 0))
                                {
                                    // LoadUnicode opens the PDF from Filename. The using block
                                    // releases the document once the page count has been read.
                                    using (PdfDocument doc = content.Filename.LoadUnicode())
                                    {
                                        for (int i = 1; i <= doc.Pages.Count; i++)
                                        {
                                            // The clones are tagged Pdf explicitly, with the page
                                            // number and total page count they need for rendering.
                                            AddImageContent(downloader, content, content.TempFilename, i, doc.Pages.Count, ContentTypeEnum.Pdf);
                                        }
                                    }
                                }

                                break;
                            case ContentTypeEnum.Xml:
                                {
                                    // xmlNode ends up holding a matching embedded stylesheet, or
                                    // null. alreadyOpened blocks all later fallbacks. bDone
                                    // records whether a view was produced.
                                    XmlNode xmlNode = null;
                                    bool alreadyOpened = false;
                                    bool bDone = false;

                                    XmlDocument xmlDoc = new XmlDocument();
                                    // Loads from Filename. A parse error leaves this branch
                                    // through the outer catch, so the document gets no children.
                                    xmlDoc.Load(content.Filename);


                                    // Only an xml-stylesheet processing instruction directly under
                                    // the document node is considered.
                                    XmlNode node = xmlDoc.SelectSingleNode("/child::processing-instruction(\"xml-stylesheet\")");
                                    if (node != null)
                                    {
                                        string href = node.Value;
                                        if (href.IndexOf("href=") >= 0)
                                        {
                                            // The instruction's pseudo-attributes are parsed by
                                            // wrapping them in a dummy element. For example,
                                            // type="text/xsl" href="#s1" becomes <pi
                                            // type="text/xsl" href="#s1"/>, which yields href
                                            // "#s1".
                                            href = ((XmlElement)(xmlDoc.ReadNode(XmlReader.Create(new StringReader("<pi " + node.Value + "/>"))))).GetAttribute("href");

                                            // A leading '#' points to a stylesheet embedded in the
                                            // same document. The rest of the href is its id, so
                                            // "#s1" becomes "s1".
                                            bool embeddedTransformation = href.StartsWith("#");
                                            if (embeddedTransformation) href = href.TrimStart('#');

                                            // An href that is empty after trimming falls through
                                            // to the visualization search below.
                                            if (!string.IsNullOrEmpty(href))
                                            {
                                                if (!embeddedTransformation)
                                                {
                                                    //url
                                                    if (href.StartsWith("http"))
                                                    {
                                                        // Only hrefs that begin with "http" are fetched. Any
                                                        // other external href falls through to the
                                                        // visualization search.
                                                        try
                                                        {
                                                            XslCompiledTransform xslDoc = new XslCompiledTransform();
                                                            // Loads the stylesheet from the URL. Network and
                                                            // compile errors are caught below.
                                                            xslDoc.Load(href);

                                                            // The transformation's output goes to a new temp
                                                            // ".htm" file, which becomes the single child of the
                                                            // document.
                                                            string tempFilename = Utils.GetTempFile(".htm");
                                                            using (FileStream writer = new FileStream(tempFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                            {
                                                                xslDoc.Transform(xmlDoc, null, writer);
                                                                writer.Close();
                                                            }
                                                            content.AddChild(tempFilename);
                                                            content.HideThumb = true;
                                                            alreadyOpened = bDone = true;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Even a failed remote transform suppresses the
                                                            // fallbacks, so the document is left with no
                                                            // children and only a log entry.
                                                            alreadyOpened = true; //da ne stestira se spodnjih ifov
                                                            Log.Add("Content.Process.Transform: EXCEPTION: " + ex.Message);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Looks up elements whose tag name is literally
                                                    // "xsl:stylesheet", so a stylesheet that uses a
                                                    // different prefix is not found.
                                                    XmlNodeList nodes = xmlDoc.GetElementsByTagName("xsl:stylesheet");
                                                    for (int i = 0; i < nodes.Count; i++)
                                                    {
                                                        xmlNode = nodes[i];
                                                        if (xmlNode != null && xmlNode.Name.Equals("xsl:stylesheet", StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            node = xmlNode.Attributes.GetNamedItem("id");
                                                            // The id is matched case-insensitively against the
                                                            // href without its '#'.
                                                            if (node != null && node.Value.Equals(href, StringComparison.InvariantCultureIgnoreCase))
                                                            {
                                                                // Both spellings of the id attribute are removed
                                                                // from the matched element before it is copied into
                                                                // its own document below.
                                                                xmlNode.Attributes.RemoveNamedItem("id");
                                                                xmlNode.Attributes.RemoveNamedItem("Id");
                                                                break;
                                                            }
                                                        }
                                                        // Reset at the end of each pass that did not break,
                                                        // so after the loop xmlNode is non-null only when an
                                                        // id matched.
                                                        xmlNode = null;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (!alreadyOpened)
                                    {
                                        // A matched embedded stylesheet wins over the
                                        // visualization search.
                                        if (xmlNode != null)
                                        {
                                            XslCompiledTransform xslDoc = new XslCompiledTransform();

                                            XmlDocument xmlXslDoc = new XmlDocument();
                                            // The stylesheet element is reloaded from its OuterXml
                                            // as a standalone document, with the stylesheet as its
                                            // root.
                                            xmlXslDoc.LoadXml(xmlNode.OuterXml);
                                            xslDoc.Load(xmlXslDoc);

                                            string tempFilename = Utils.GetTempFile(".htm");
                                            using (FileStream writer = new FileStream(tempFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                            {
                                                // The whole source document is transformed,
                                                // including the element that holds the stylesheet
                                                // itself.
                                                xslDoc.Transform(xmlDoc, null, writer);
                                                writer.Close();
                                            }
                                            content.AddChild(tempFilename);
                                            content.HideThumb = true;
                                            bDone = true;
                                        }
                                        else
                                        {
                                            // Three layouts are tried in order, and the first one
                                            // that yields at least one node is used. The prefix
                                            // and the default encoding depend on which layout
                                            // matched.
                                            XmlNamespaceManager namespaceManager = null;
                                            XmlNodeList nodesViz = null;
                                            string prefix = "";
                                            string encoding = "";

                                            if (!bDone)
                                            {
                                                prefix = "";
                                                encoding = "";
                                                // First layout: a Visualizations element under the
                                                // root, with no namespace. The default encoding
                                                // stays empty.
                                                nodesViz = xmlDoc.DocumentElement.SelectNodes("/*/Visualizations/*", namespaceManager);
                                                if (nodesViz != null && nodesViz.Count > 0) bDone = true;
                                            }

                                            if (!bDone)
                                            {
                                                prefix = "evvedex";
                                                encoding = "";

                                                // Second layout: namespaced
                                                // BKeDoc/Vsebina/Vizualizacija elements under the
                                                // "evvedex" prefix. Their content defaults to
                                                // Base64.
                                                namespaceManager = new XmlNamespaceManager(xmlDoc.CreateNavigator().NameTable);
                                                namespaceManager.AddNamespace(prefix, "http://eDokumenti.mellarel.si/BKeDoc");
                                                nodesViz = xmlDoc.DocumentElement.SelectNodes(string.Format("/{0}:BKeDoc/{0}:Vsebina/{0}:Vizualizacija", prefix), namespaceManager);
                                                if (nodesViz != null && nodesViz.Count > 0)
                                                {
                                                    bDone = true;
                                                    // Serves as the starting encoding. For text types it
                                                    // can be overridden per node by a Format attribute.
                                                    encoding = "Base64";
                                                }
                                            }

                                            if (!bDone)
                                            {
                                                prefix = "evvedex";
                                                encoding = "";

                                                // Third layout: the same structure under a TaltaDex
                                                // root, in a different namespace, also defaulting to
                                                // Base64.
                                                namespaceManager = new XmlNamespaceManager(xmlDoc.CreateNavigator().NameTable);
                                                namespaceManager.AddNamespace(prefix, "http://eDokumenti.banka_torreria.si/TaltaDex");
                                                nodesViz = xmlDoc.DocumentElement.SelectNodes(string.Format("/{0}:TaltaDex/{0}:Vsebina/{0}:Vizualizacija", prefix), namespaceManager);
                                                if (nodesViz != null && nodesViz.Count > 0)
                                                {
                                                    bDone = true;
                                                    encoding = "Base64";
                                                }
                                            }

                                            if (bDone && nodesViz != null && nodesViz.Count > 0)
                                            {
                                                // The prefix gets a colon so child lookups qualify
                                                // it. "evvedex" becomes "evvedex:Content", and an
                                                // empty prefix leaves "Content".
                                                if (!string.IsNullOrEmpty(prefix)) prefix += ":";
                                                for (int i = 0; i < nodesViz.Count; i++)
                                                {
                                                    // Visualization nodes without a Content child are
                                                    // skipped.
                                                    XmlNode xmlContent = nodesViz[i].SelectSingleNode(prefix + "Content", namespaceManager);
                                                    string viewContentType = "";
                                                    if (xmlContent != null)
                                                    {
                                                        // MimeType takes precedence over ContentType. With
                                                        // neither attribute the type stays empty.
                                                        node = xmlContent.Attributes.GetNamedItem("MimeType");
                                                        if (node != null) viewContentType = node.InnerText;
                                                        else
                                                        {
                                                            node = xmlContent.Attributes.GetNamedItem("ContentType");
                                                            if (node != null) viewContentType = node.InnerText;
                                                        }

                                                        // Text types use the Format attribute when it is
                                                        // present. Otherwise the current value of encoding
                                                        // is kept, including a value left over from an
                                                        // earlier node.
                                                        if (viewContentType.StartsWith("text"))
                                                        {
                                                            node = xmlContent.Attributes.GetNamedItem("Format");
                                                            if (node != null && !string.IsNullOrEmpty(node.InnerText))
                                                                encoding = node.InnerText;
                                                        }
                                                        else
                                                            encoding = "Base64";

                                                        Utils.GetTempFile(Utils.ContentTypeToExt(viewContentType));

                                                        // Reads the text of the first child node. A Content
                                                        // element with no child node throws here, and the
                                                        // outer catch logs it, so the remaining
                                                        // visualizations are not processed.
                                                        string text = xmlContent.FirstChild.InnerText;
                                                        byte[] bytes = null;
                                                        // Only Base64 is decoded. Any other encoding leaves
                                                        // the text as it is and bytes null.
                                                        if (encoding.Equals("Base64", StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            bytes = System.Convert.FromBase64String(text);
                                                        }

                                                        // A text/xsl view is used as a stylesheet and
                                                        // applied to the source document, instead of being
                                                        // saved as it is.
                                                        if (viewContentType.Equals("text/xsl", StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            XslCompiledTransform xslDoc = new XslCompiledTransform();

                                                            XmlDocument xmlXslDoc = new XmlDocument();
                                                            // A Base64-decoded stylesheet is read as UTF-8. A
                                                            // plain-text one is loaded directly from the text.
                                                            if (bytes == null)
                                                                xmlXslDoc.LoadXml(text);
                                                            else
                                                                xmlXslDoc.LoadXml(System.Text.Encoding.UTF8.GetString(bytes));
                                                            xslDoc.Load(xmlXslDoc);

                                                            string s2 = Utils.GetTempFile(".htm");
                                                            using (FileStream writer = new FileStream(s2, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                            {
                                                                xslDoc.Transform(xmlDoc, null, writer);
                                                                writer.Close();
                                                            }

                                                            content.AddChild(s2);
                                                            content.HideThumb = true;
                                                            bDone = true;
                                                        }
                                                        else
                                                        {
                                                            // Other views are written to a temp file whose
                                                            // extension comes from the MIME type. Plain text is
                                                            // written as UTF-8, and decoded bytes are written
                                                            // raw.
                                                            string s3 = Utils.GetTempFile(Utils.ContentTypeToExt(viewContentType));
                                                            if (bytes == null)
                                                                File.AppendAllText(s3, text, System.Text.Encoding.UTF8);
                                                            else
                                                                File.WriteAllBytes(s3, bytes);
                                                            // Each view becomes its own child, so a document
                                                            // with several visualizations gets several children.
                                                            content.AddChild(s3);
                                                            content.HideThumb = true;
                                                            bDone = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            case ContentTypeEnum.DataCrypt:
                                //dekriptiranje + dodaj se v child
                                if (File.Exists(content.Filename))
                                {
                                    // Starts at uint.MaxValue and becomes 0 only just before the
                                    // payload loop. Any earlier failure therefore leaves it
                                    // non-zero, and no child is added.
                                    uint errorCode = uint.MaxValue;
                                    string decryptedFilename = null;

                                    // Fixed 16-byte signature that must open the file exactly. It
                                    // is compared byte by byte below.
                                    byte[] headMagic = new byte[] { 0x44, 0x61, 0x74, 0x61, 0x43, 0x72, 0x79, 0x70, 0x74, 0x00, 0xA5, 0xAA, 0xA5, 0xAA, 0xA5, 0xAA };

                                    // Sharing ReadWrite lets other handles keep the file open,
                                    // even for writing, while it is read here.
                                    FileStream fs = new FileStream(content.Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    try
                                    {
                                        byte[] magicBuf = new byte[headMagic.Length];
                                        // A file shorter than the signature cannot match and ends
                                        // with errorCode MaxValue - 1.
                                        int magicRead = fs.Read(magicBuf, 0, magicBuf.Length);
                                        bool match = false;
                                        if (magicRead == magicBuf.Length)
                                        {
                                            //enake?
                                            match = true;
                                            for (int i = 0; i < magicRead; i++)
                                            {
                                                if (magicBuf[i] != headMagic[i])
                                                {
                                                    match = false;
                                                    break;
                                                }
                                            }
                                        }

                                        if (match)
                                        {
                                            // The reader continues from the stream position right
                                            // after the signature and reads little-endian values.
                                            using (BinaryReader reader = new BinaryReader(fs))
                                            {
                                                // Only header version 1 is handled. Any other
                                                // version leaves errorCode at uint.MaxValue, so
                                                // nothing is decrypted.
                                                if (reader.ReadUInt32() == 1)
                                                {
                                                    IntPtr hStore = IntPtr.Zero;
                                                    IntPtr certCtx = IntPtr.Zero;
                                                    IntPtr keyHandle = IntPtr.Zero;
                                                    IntPtr cryptProv = IntPtr.Zero;
                                                    bool isReleaseContext = false;
                                                    bool isOkToDecrypt = false;
                                                    bool isFinal = false;

                                                    // Header layout after the version: a file time, a
                                                    // length-prefixed thumbprint, a length-prefixed
                                                    // encrypted key, two length-prefixed hashes that are
                                                    // read and discarded, the algorithm id, and then
                                                    // three unused 32-bit values.
                                                    DateTime fileDate = DateTime.FromFileTime(reader.ReadInt64());
                                                    uint thumbSz = reader.ReadUInt32();
                                                    byte[] thumbprint = reader.ReadBytes((int)thumbSz);
                                                    uint keyLength = reader.ReadUInt32();
                                                    byte[] encryptedKey = reader.ReadBytes((int)keyLength);
                                                    uint lenSHA1 = reader.ReadUInt32(); reader.ReadBytes((int)lenSHA1);
                                                    uint lenSHA512 = reader.ReadUInt32(); reader.ReadBytes((int)lenSHA512);
                                                    // Chooses the symmetric algorithm for the payload in
                                                    // the second phase below.
                                                    uint algID = reader.ReadUInt32();
                                                    reader.ReadUInt32();
                                                    reader.ReadUInt32();
                                                    // For example, with a 20-byte thumbprint, a 256-byte
                                                    // key, and hashes of 20 and 64 bytes, the header
                                                    // ends at byte 16+4+8+4+20+4+256+4+20+4+64+4+12 =
                                                    // 420, where the ciphertext begins.
                                                    reader.ReadUInt32();

                                                    // Hex thumbprint with no separators, used only in
                                                    // the log.
                                                    string thumb = BitConverter.ToString(thumbprint).Replace("-", "");
                                                    Log.Add(string.Format("ContentProcessor.Process: DataCrypt HEADER: File={0}, Thumbprint={1}, Algorithm={2}, KeyIdentLen={3}, CryptedKeyLen={4}, SHA1Len={5}, SHA512Len={6}, FileLength={7}", content.Filename, thumb, algID, thumbSz, keyLength, lenSHA1, lenSHA512, fs.Length));

                                                    // Opens the current user's personal "MY" certificate
                                                    // store to look for the recipient certificate.
                                                    hStore = WinAPI.CertOpenSystemStore(IntPtr.Zero, "MY");
                                                    if (hStore == IntPtr.Zero)
                                                    {
                                                        errorCode = (uint)Marshal.GetLastWin32Error();
                                                    }
                                                    else
                                                    {
                                                        // The thumbprint array and the blob are pinned so
                                                        // that the addresses passed to native code stay
                                                        // valid during the search.
                                                        GCHandle hThumb = new GCHandle();
                                                        GCHandle hBlob = new GCHandle();

                                                        try
                                                        {
                                                            hThumb = GCHandle.Alloc(thumbprint, GCHandleType.Pinned);

                                                            WinAPI.CRYPTOAPI_BLOB blob = new WinAPI.CRYPTOAPI_BLOB();
                                                            blob.cbData = thumbSz;
                                                            blob.pbData = hThumb.AddrOfPinnedObject();

                                                            // Alloc boxes the struct, so the pointer refers to
                                                            // that boxed copy, which already holds pbData.
                                                            hBlob = GCHandle.Alloc(blob, GCHandleType.Pinned);

                                                            // Searches the store using the header's thumbprint
                                                            // as the search blob. A null result means no usable
                                                            // certificate was found.
                                                            certCtx = WinAPI.CertFindCertificateInStore(hStore, 0x00010001, 0, 0x00010000, hBlob.AddrOfPinnedObject(), IntPtr.Zero);
                                                        }
                                                        finally
                                                        {
                                                            // Both handles are freed right after the search, on
                                                            // success and on failure alike.
                                                            if (hThumb.IsAllocated) hThumb.Free();
                                                            if (hBlob.IsAllocated) hBlob.Free();
                                                        }

                                                        if (certCtx == IntPtr.Zero)
                                                        {
                                                            errorCode = (uint)Marshal.GetLastWin32Error();
                                                            Log.Add(string.Format("ContentProcessor.Process: pCert == IntPtr.Zero: Error=0x{0:X8} ({0}), File={1}", errorCode, content.Filename));
                                                        }
                                                        else
                                                        {
                                                            uint provKeySpec = 0;
                                                            // Gets the provider that holds the certificate's
                                                            // private key. isReleaseContext reports whether this
                                                            // code must release the provider afterwards.
                                                            if (!WinAPI.CryptAcquireCertificatePrivateKey(certCtx, 0, IntPtr.Zero, ref cryptProv, ref provKeySpec, ref isReleaseContext))
                                                            {
                                                                errorCode = (uint)Marshal.GetLastWin32Error();
                                                                Log.Add(string.Format("ContentProcessor.Process: CryptAcquireCertificatePrivateKey FAILED: Error=0x{0:X8} ({0}), File={1}", errorCode, content.Filename));
                                                            }
                                                            else
                                                            {
                                                                if (provKeySpec == WinAPI.AT_KEYEXCHANGE)
                                                                {
                                                                    WinAPI.CryptSetProvParam(cryptProv, 32, null, 0);
                                                                }
                                                                if (provKeySpec == WinAPI.AT_SIGNATURE)
                                                                {
                                                                    WinAPI.CryptSetProvParam(cryptProv, 33, null, 0);
                                                                }

                                                                // Always asks for the key-exchange key, whatever key
                                                                // spec was reported.
                                                                if (!WinAPI.CryptGetUserKey(cryptProv, WinAPI.AT_KEYEXCHANGE, ref keyHandle))
                                                                {
                                                                    errorCode = (uint)Marshal.GetLastWin32Error();
                                                                    Log.Add(string.Format("ContentProcessor.Process: CryptGetUserKey FAILED: Error=0x{0:X8} ({0}), File={1}", errorCode, content.Filename));
                                                                }
                                                                else
                                                                {
                                                                    // The wrapped key is decrypted as a single final
                                                                    // block.
                                                                    isFinal = true;
                                                                    // Passed in as the ciphertext length. CryptDecrypt
                                                                    // replaces it with the plaintext length.
                                                                    uint encKeyLength = keyLength;
                                                                    GCHandle hEncKey = new GCHandle();
                                                                    try
                                                                    {
                                                                        hEncKey = GCHandle.Alloc(encryptedKey, GCHandleType.Pinned);
                                                                        // Decrypts in place: after success, the encryptedKey
                                                                        // array holds the plaintext key material, followed
                                                                        // by the IV bytes used below.
                                                                        if (!WinAPI.CryptDecrypt(keyHandle, IntPtr.Zero, isFinal, 0, hEncKey.AddrOfPinnedObject(), ref encKeyLength))
                                                                        {
                                                                            if (hEncKey.IsAllocated) hEncKey.Free();

                                                                            errorCode = (uint)Marshal.GetLastWin32Error();
                                                                            Log.Add(string.Format("ContentProcessor.Process: RSA CryptDecrypt FAILED: Error=0x{0:X8} ({0}), File={1}, CryptedKeyLen={2}", errorCode, content.Filename, keyLength));
                                                                        }
                                                                        else
                                                                        {
                                                                            //nobene grese do konca
                                                                            isOkToDecrypt = true;
                                                                        }
                                                                    }
                                                                    finally
                                                                    {
                                                                        if (hEncKey.IsAllocated) hEncKey.Free();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // Releases the first-phase handles whether or not
                                                    // the unwrap succeeded. The provider is released
                                                    // only when the acquire call said this code owns it.
                                                    if (keyHandle != IntPtr.Zero)
                                                    {
                                                        WinAPI.CryptDestroyKey(keyHandle);
                                                        keyHandle = IntPtr.Zero;
                                                    }

                                                    if (cryptProv != IntPtr.Zero && isReleaseContext)
                                                    {
                                                        WinAPI.CryptReleaseContext(cryptProv, 0);
                                                        cryptProv = IntPtr.Zero;
                                                    }

                                                    if (certCtx != IntPtr.Zero)
                                                    {
                                                        WinAPI.CertFreeCertificateContext(certCtx);
                                                        certCtx = IntPtr.Zero;
                                                    }
                                                    if (hStore != IntPtr.Zero)
                                                    {
                                                        WinAPI.CertCloseStore(hStore, 0);
                                                        hStore = IntPtr.Zero;
                                                    }

                                                    // Second phase: import the unwrapped key into a
                                                    // fresh provider and decrypt the payload.
                                                    if (isOkToDecrypt)
                                                    {
                                                        //prosto
                                                        cryptProv = IntPtr.Zero;
                                                        // Both handles are cleared so that the second phase
                                                        // starts with fresh values.
                                                        keyHandle = IntPtr.Zero;

                                                        uint extKeyLength;
                                                        string provider;
                                                        uint provType;
                                                        uint algorithmType;
                                                        // Algorithm id 2 selects provider type 12, algorithm
                                                        // 0x6603 and a 24-byte key. Any other id selects
                                                        // AES-256 with a 32-byte key.
                                                        if (algID == 2)
                                                        {
                                                            provType = 12;
                                                            provider = null;
                                                            algorithmType = 0x6603;
                                                            extKeyLength = 24;
                                                        }
                                                        else
                                                        {
                                                            provType = WinAPI.PROV_RSA_AES;
                                                            provider = null;
                                                            algorithmType = WinAPI.CALG_AES_256;
                                                            extKeyLength = 32;
                                                        }

                                                        bool failed = false;
                                                        // Acquires a context with no named container.
                                                        if (!WinAPI.CryptAcquireContext(ref cryptProv, null, provider, provType, 0))
                                                        {
                                                            // Only on error 0x80090016 does it retry and create
                                                            // a new key set. Any other error ends the second
                                                            // phase.
                                                            if (Marshal.GetLastWin32Error() == unchecked((int)0x80090016))
                                                            {
                                                                if (!WinAPI.CryptAcquireContext(ref cryptProv, null, provider, provType, WinAPI.CRYPT_NEWKEYSET))
                                                                {
                                                                    errorCode = (uint)Marshal.GetLastWin32Error();
                                                                    Log.Add(string.Format("ContentProcessor.Process: CryptAcquireContext FAILED: Error=0x{0:X8} ({0}), File={1}", errorCode, content.Filename));
                                                                    failed = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                errorCode = (uint)Marshal.GetLastWin32Error();
                                                                Log.Add(string.Format("ContentProcessor.Process: CryptAcquireContext == WinAPI.NTE_BAD_KEYSET: Error=0x{0:X8} ({0}), File={1}", errorCode, content.Filename));
                                                                failed = true;
                                                            }
                                                        }

                                                        if (!failed)
                                                        {
                                                            GCHandle hBlob = new GCHandle();
                                                            try
                                                            {
                                                                // The key blob is this fixed header struct
                                                                // immediately followed by the raw key bytes. For
                                                                // AES-256 that is the header size plus 32 bytes.
                                                                uint header_length = (uint)Marshal.SizeOf(typeof(WinAPI.AES256BLOB));

                                                                byte[] newKeyBlob = new byte[header_length + extKeyLength];

                                                                WinAPI.AES256BLOB blob = new WinAPI.AES256BLOB();
                                                                blob.hdr.bType = 0x08; //PLAINTEXTKEYBLOB
                                                                blob.hdr.bVersion = 0x02;
                                                                blob.hdr.reserved = 0;
                                                                blob.hdr.aiKeyAlg = algorithmType;
                                                                // keySize must equal the number of key bytes that
                                                                // follow the header.
                                                                blob.keySize = extKeyLength;

                                                                IntPtr pKey = IntPtr.Zero;
                                                                try
                                                                {
                                                                    //prekopiramo nastavitve v novo sprem.
                                                                    pKey = Marshal.AllocHGlobal((int)header_length);
                                                                    // The header struct is marshalled into unmanaged
                                                                    // memory and copied back out, so its bytes can sit
                                                                    // at the front of the managed buffer with the key
                                                                    // right after them.
                                                                    Marshal.StructureToPtr(blob, pKey, true);
                                                                    Marshal.Copy(pKey, newKeyBlob, 0, (int)header_length);
                                                                }
                                                                finally
                                                                {
                                                                    if (pKey != IntPtr.Zero)
                                                                    {
                                                                        Marshal.FreeHGlobal(pKey);
                                                                    }
                                                                }

                                                                //kljuc
                                                                Array.Copy(encryptedKey, 0, newKeyBlob, Marshal.SizeOf(typeof(WinAPI.AES256BLOB)), (int)extKeyLength);

                                                                // The key bytes are the first extKeyLength bytes of
                                                                // the decrypted buffer, copied in after the header
                                                                // before the buffer is pinned.
                                                                hBlob = GCHandle.Alloc(newKeyBlob, GCHandleType.Pinned);

                                                                // Imports the plaintext key. The blob's total length
                                                                // is the header size plus the key size.
                                                                if (!WinAPI.CryptImportKey(cryptProv, hBlob.AddrOfPinnedObject(), header_length + extKeyLength, IntPtr.Zero, 0, ref keyHandle))
                                                                {
                                                                    errorCode = (uint)Marshal.GetLastWin32Error();
                                                                    Log.Add(string.Format("ContentProcessor.Process: CryptImportKey FAILED: Error=0x{0:X8} ({0}), File={1}", errorCode, content.Filename));

                                                                    if (hBlob.IsAllocated) hBlob.Free();
                                                                    failed = true;
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                if (hBlob.IsAllocated) hBlob.Free();
                                                            }
                                                        }

                                                        if (!failed)
                                                        {
                                                            GCHandle hIV = new GCHandle();
                                                            try
                                                            {
                                                                // The IV is everything in the buffer after the key
                                                                // bytes. For AES-256 with a 48-byte buffer, bytes 32
                                                                // to 47 become the IV.
                                                                byte[] ivBlob = new byte[encryptedKey.Length - extKeyLength];
                                                                Array.Copy(encryptedKey, (int)extKeyLength, ivBlob, 0, ivBlob.Length);

                                                                hIV = GCHandle.Alloc(ivBlob, GCHandleType.Pinned);

                                                                // The IV must be set before the first CryptDecrypt
                                                                // call on the payload.
                                                                if (!WinAPI.CryptSetKeyParam(keyHandle, WinAPI.KP_IV, hIV.AddrOfPinnedObject(), 0))
                                                                {
                                                                    errorCode = (uint)Marshal.GetLastWin32Error();
                                                                    Log.Add(string.Format("ContentProcessor.Process: CryptSetKeyParam FAILED: Error=0x{0:X8} ({0}), File={1}", errorCode, content.Filename));

                                                                    if (hIV.IsAllocated) hIV.Free();
                                                                    failed = true;
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                if (hIV.IsAllocated) hIV.Free();
                                                            }
                                                        }

                                                        if (!failed)
                                                        {
                                                            try
                                                            {
                                                                // The decrypted copy gets a temp name with the same
                                                                // extension as the item.
                                                                decryptedFilename = Utils.GetTempFile(content.Ext);
                                                                using (FileStream wr = new FileStream(decryptedFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                                                                {
                                                                    isFinal = false;
                                                                    // Zero marks success unless a chunk fails or an
                                                                    // exception occurs.
                                                                    errorCode = 0;
                                                                    int bufLen = 4096;
                                                                    byte[] bufIO = new byte[bufLen];
                                                                    // The payload starts where the header ended, at byte
                                                                    // 420 in the header example above.
                                                                    int pos = (int)fs.Position;
                                                                    do
                                                                    {
                                                                        uint dataLength = (uint)fs.Read(bufIO, 0, bufLen);
                                                                        pos += (int)dataLength;
                                                                        // Marks the last chunk. For example, with a
                                                                        // 10000-byte file and the payload at 420, the reads
                                                                        // end at positions 4516 and 8612, and then 10000,
                                                                        // which is final.
                                                                        isFinal = pos >= fs.Length;
                                                                        GCHandle hbufIO = GCHandle.Alloc(bufIO, GCHandleType.Pinned);
                                                                        try
                                                                        {
                                                                            // Decrypts the chunk in place. On the final chunk,
                                                                            // dataLength shrinks to exclude the padding, so
                                                                            // fewer bytes are written.
                                                                            if (!WinAPI.CryptDecrypt(keyHandle, IntPtr.Zero, isFinal, 0, hbufIO.AddrOfPinnedObject(), ref dataLength))
                                                                            {
                                                                                errorCode = (uint)Marshal.GetLastWin32Error();
                                                                                Log.Add(string.Format("ContentProcessor.Process: CryptDecrypt FAILED: Error=0x{0:X8} ({0}), File={1}, Position={2}, Length={3}, EOF={4}", errorCode, content.Filename, fs.Position, fs.Length, isFinal));
                                                                                if (hbufIO.IsAllocated) hbufIO.Free();
                                                                                // The loop ends early with errorCode non-zero, so
                                                                                // the partly written file is not added as a child.
                                                                                break;
                                                                            }
                                                                        }
                                                                        finally
                                                                        {
                                                                            if (hbufIO.IsAllocated) hbufIO.Free();
                                                                        }
                                                                        // Writes only the dataLength bytes that CryptDecrypt
                                                                        // reported.
                                                                        wr.Write(bufIO, 0, (int)dataLength);

                                                                    } while (!isFinal);
                                                                    wr.Close();
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // Any exception while writing marks the run as
                                                                // failed.
                                                                errorCode = uint.MaxValue;
                                                                Log.Add("ContentProcessor.Process: EXCEPTION: " + ex.ToString());
                                                            }
                                                        }

                                                        // Releases the second-phase key and provider whether
                                                        // or not decryption succeeded.
                                                        if (keyHandle != IntPtr.Zero)
                                                        {
                                                            WinAPI.CryptDestroyKey(keyHandle);
                                                        }
                                                        if (cryptProv != IntPtr.Zero) WinAPI.CryptReleaseContext(cryptProv, 0);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Marks a signature mismatch or a file shorter than
                                            // the signature.
                                            errorCode = uint.MaxValue - 1;
                                        }

                                        fs.Close();
                                    }
                                    finally
                                    {
                                        if (fs != null) fs.Dispose();
                                    }

                                    // The decrypted copy becomes a child only after a complete,
                                    // error-free decryption.
                                    if (errorCode == 0 && File.Exists(decryptedFilename))
                                    {
                                        content.AddChild(decryptedFilename);
                                        content.HideThumb = true;
                                    }
                                }
                                break;
                            // Items that use their parent, and multimedia items, are only marked
                            // processed and reported, without any expansion.
                            case ContentTypeEnum.UseParent:
                                break;
                            case ContentTypeEnum.MultiMedia:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the full exception. Any children added before the failure stay in
                        // place.
                        Log.Add("ContentProcessor.Process: EXCEPTION: " + ex.ToString());
                    }
                }

                // Set before the event so the handler and later walks see the item as done. Page
                // clones created above are reported before their parent.
                content.Processed = true;
                downloader.OnDownloadFileHandler(content);

                //prekini
                if (_Stop || thread != Thread.CurrentThread)
                {
                    // Reached when Stop was called or a newer Process call replaced the thread
                    // field. The children are left unprocessed.
                    Log.Add("ContentProcessor.Process: END: STOP");
                    return true;
                }

                //rekurzija po otrocih od glave naprej
                Log.Add("ContentProcessor.Process: END: Children.Count=" + content.Children.Count);

                // Children are handled depth-first in list order. Each child's own children are
                // handled before its next sibling.
                for (int i = 0; i < content.Children.Count; i++)
                {
                    Content c = content.Children[i];

                    //naslednji nivo EvveDex
                    bRes = InternalProcess(c);
                    // A true result means a stop deeper down, so this level stops as well and
                    // passes true upward.
                    if (bRes)
                    {
                        break;
                    }
                }
            }

            // False when every child ran to completion, or when the item had already been
            // processed.
            return bRes;
        }

        /// <summary>
        /// Adds one page of a multi-page file as an already-processed child and reports it
        /// immediately, so pages show up before the parent's own event.
        /// </summary>
        private static void AddImageContent(Downloader dl, Content content, string tempFilename, int pageNo, int totalPages, ContentTypeEnum contentTypeInfo)
        {
            Content cClone = content.Clone();
            // Marked processed so that the recursion skips the clone instead of downloading it
            // again.
            cClone.Processed = true;
            cClone.HideThumb = false;
            // Every page clone refers to the same temp file and differs only in PageNo.
            cClone.SetTempFilename(tempFilename);
            cClone.PageNo = pageNo;
            cClone.TotalPages = totalPages;
            // Unknown means the clone keeps the ContentTypeInfo copied from the parent.
            if (contentTypeInfo != ContentTypeEnum.Unknown)
                cClone.ContentTypeInfo = contentTypeInfo;
            // Set to null so that each page starts without a thumbnail.
            cClone.ImageThumb = null;
            // The parent hides its thumbnail as soon as it has at least one page child.
            content.HideThumb = true;
            // Added directly to Children rather than through AddChild.
            content.Children.Add(cClone);
            // Each page is reported as soon as it is created, one event per page.
            dl.OnDownloadFileHandler(cClone);
        }

        private static byte[] ReadExactly(BinaryReader reader, uint length, string name)
        {
            if (length > int.MaxValue)
                throw new InvalidDataException($"{name} length is invalid: {length}.");

            byte[] result = reader.ReadBytes((int)length);

            if (result.Length != (int)length)
                throw new EndOfStreamException($"Unexpected end of file while reading {name}. " +
                    $"Expected {length} bytes, got {result.Length}.");

            return result;
        }
    }
}
