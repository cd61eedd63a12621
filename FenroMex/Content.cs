/*
 * Models one downloaded item as a node in a tree of contents, where each child's relative URL is
 * resolved against the folder of its parent's downloaded file when the node is built. The local
 * file name and the temporary file name are set after download through SetFilename and
 * SetTempFilename. OriginalFilename falls back up the parent chain when it is unset. Every name
 * passed to SetTempFilename is also recorded in a static list, guarded by a writer lock shared by
 * all instances. Clone, CopyFrom and Clear copy or reset the per-node state, and the paging fields
 * feed GetDisplayText.
 */
using System;
using System.Collections.Generic;

namespace FenroMex
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Content
    {
        /// <summary>
        /// Shared by all instances and only appended to, under _TempFilenameListLock.
        /// </summary>
        static private List<string> _TempFilenameList = new List<string>();
        static private System.Threading.ReaderWriterLock _TempFilenameListLock = new System.Threading.ReaderWriterLock();

        /// <summary>
        /// Takes the writer lock with a 3000 ms timeout; ReaderWriterLock throws if the timeout
        /// expires, and the name is then not added.
        /// </summary>
        static public void AddTempFilenameList(string s)
        {
            _TempFilenameListLock.AcquireWriterLock(3000);
            _TempFilenameList.Add(s);
            _TempFilenameListLock.ReleaseWriterLock();
        }

        public List<Content> Children = new List<Content>();

        /// <summary>
        /// The url is resolved only here, so the parent must already have its Filename set for a
        /// relative path to be rooted in its folder.
        /// </summary>
        public Content(string url, Content parent)
        {
            Processed = false;
            Parent = parent;
            if (!String.IsNullOrEmpty(url))
            {
                // Only relative paths go further; anything starting with http, a backslash, a
                // drive prefix or a command prefix is kept as given.
                if (!url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) &&
                    !url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase) &&
                    !url.StartsWith("\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Spots a drive-rooted path by its second and third characters, e.g.
                    // "C:\a.png" has ":\" at index 1; the length test keeps Substring in range.
                    if (!(url.Length > 3 && url.Substring(1, 2) == ":\\"))
                    {
                        // Strings starting with - or / are commands (see IsCommand) and are never
                        // treated as paths.
                        if (!url.StartsWith("-") && !url.StartsWith("/"))
                        {
                            if (Parent != null)
                            {
                                // Example: a parent Filename of "C:\dl\page.html" and a url of
                                // "img\a.png" give "C:\dl\img\a.png"; an empty folder leaves the
                                // url unchanged.
                                string folderName = System.IO.Path.GetDirectoryName(this.Parent.Filename);
                                if (!String.IsNullOrEmpty(folderName))
                                {
                                    url = System.IO.Path.Combine(folderName, url);
                                }
                            }
                        }
                    }
                }

                // Runs for every non-empty url, http ones included, so everything from the first
                // semicolon on is dropped.
                int n = url.IndexOf(";");
                if (n >= 0)
                {
                    //-- some urls look like "asdf.png;0xabcdef"
                    url = url.Substring(0, n);
                }
            }
            URL = url;
        }

        /// <summary>
        /// The child is built through the constructor, so its url is resolved against this node's
        /// Filename as it stands at the time of the call.
        /// </summary>
        public Content AddChild(string url)
        {
            Content child = new Content(url, this);
            Children.Add(child);
            return child;
        }

        /// <summary>
        /// Re-parents an existing node without resolving its URL again, so it keeps whatever path
        /// it was built with.
        /// </summary>
        public Content AddChild(Content content)
        {
            content.Parent = this;
            Children.Add(content);
            return content;
        }

        public Content Parent { get; set; }
        public void SetParent(Content parent)
        {
            this.Parent = parent;
        }

        private string _OriginalFilename = null;
        private string _Filename = null;
        private string _TempFilename = null;

        /// <summary>
        /// True : file is already submited to EvveDex Server
        /// </summary>
        public bool Processed { get; set; }

        /// <summary>
        /// Walks up the parent chain until it finds a non-empty name, so a child that never set one
        /// reports the nearest ancestor's name, or null at the root.
        /// </summary>
        public string OriginalFilename
        {
            get
            {
                if (String.IsNullOrEmpty(_OriginalFilename) && Parent != null)
                {
                    return Parent.OriginalFilename;
                }
                return _OriginalFilename;
            }
            set { _OriginalFilename = value; }
        }

        /// <summary>
        /// Prefers the inherited original name; otherwise it uses only the file-name part of the
        /// downloaded Filename.
        /// </summary>
        public string FriendlyFilename
        {
            get
            {
                string strFilename = OriginalFilename;
                if (String.IsNullOrEmpty(strFilename))
                    strFilename = System.IO.Path.GetFileName(Filename);
                return strFilename;
            }
        }
        /// <summary>
        /// Can be http://
        /// </summary>
        public string URL { get; private set; }

        /// <summary>
        /// Downloaded filename
        /// </summary>
        public string Filename { get { return _Filename; } }
        /// <summary>
        /// Also points TempFilename at the same file, but unlike SetTempFilename it does not record
        /// the name in the shared list.
        /// </summary>
        public void SetFilename(string filename)
        {
            _Filename = filename;
            this._TempFilename = _Filename;
        }
        public string TempFilename { get { return _TempFilename; } }

        /// <summary>
        /// Records every name set here in the shared list, so setting the same name twice adds it
        /// twice.
        /// </summary>
        public void SetTempFilename(string tempFilename)
        {
            _TempFilename = tempFilename;
            AddTempFilenameList(_TempFilename);
        }

        public uint ResponseCode { get; set; }

        public string ContentType { get; set; }

        public ContentTypeEnum ContentTypeInfo { get; set; }

        public string Ext { get; set; }

        public bool HideThumb { get; set; }

        public int PageNo;
        public int TotalPages;

        public System.Drawing.Bitmap ImageThumb;

        public int ImageIndex = -1;

        public bool IsURLNull { get { return URL == null; } }

        /// <summary>
        /// Uses the same prefixes that the constructor leaves unresolved.
        /// </summary>
        public bool IsCommand { get { return URL != null && (URL.StartsWith("-") || URL.StartsWith("/")); } }

        /// <summary>
        /// The constructor gets a null parent so the already-resolved URL is not combined a second
        /// time; CopyFrom then restores the source's Parent, though the clone is not added to that
        /// parent's Children.
        /// </summary>
        public Content Clone()
        {
            Content result = new Content(this.URL, null);
            result.CopyFrom(this);
            return result;
        }

        /// <summary>
        /// Copies the scalar state and the Parent reference only; Children and ImageThumb are not
        /// copied, so a copy starts with no children and no cached thumbnail.
        /// </summary>
        public void CopyFrom(Content source)
        {
            Parent = source.Parent;

            Processed = source.Processed;
            
            URL = source.URL;
            _Filename = source._Filename;
            _TempFilename = source._TempFilename;

            _OriginalFilename = source._OriginalFilename;
            this.ResponseCode = source.ResponseCode;
            this.ContentType = source.ContentType;
            this.ContentTypeInfo = source.ContentTypeInfo;
            Ext = source.Ext;
            HideThumb = source.HideThumb;

            PageNo = source.PageNo;
            TotalPages = source.TotalPages;
            ImageIndex = source.ImageIndex;
        }

        /// <summary>
        /// Clears the children depth-first before dropping them, then resets every field to the
        /// value a fresh node without a URL would have.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].Clear();
            }
            Children.Clear();

            Parent = null;

            Processed = false;
            
            URL = null;
            _Filename = null;
            _TempFilename = null;
            _OriginalFilename = null;
            
            ResponseCode= 0;
            ContentType = null;
            ContentTypeInfo = ContentTypeEnum.NotDefined;
            Ext = null;
            HideThumb = false;
            PageNo = 0;
            TotalPages = 0;
            ImageIndex = -1;
        }

        /// <summary>
        /// A PageNo or TotalPages of 0 is shown as 1; e.g. both 0 with OriginalFilename
        /// "C:\x\report.pdf" give "Page 1/1", a line break and "report.pdf". With neither name set
        /// the result is empty.
        /// </summary>
        public string GetDisplayText()
        {
            int currentPage = Math.Max(this.PageNo, 1);
            int totalPages = Math.Max(this.TotalPages, 1);
            
            if (!String.IsNullOrEmpty(OriginalFilename))
            {
                return String.Format("Page {0}/{1}\n{2}", currentPage, totalPages, System.IO.Path.GetFileName(OriginalFilename));
            }
            if (!String.IsNullOrEmpty(Filename))
            {
                return String.Format("Page {0}/{1}\n{2}", currentPage, totalPages, System.IO.Path.GetFileName(Filename));
            }

            return String.Empty;
        }

        /// <summary>
        /// A PageNo of 0 means unset and counts as the first page, matching the clamping in
        /// GetDisplayText.
        /// </summary>
        public bool IsFirstPage()
        {
            return this.PageNo == 0 || this.PageNo == 1;
        }
    }
}
