using FenroMex.Services;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenroMex
{
    /// <summary>
    /// The viewer control a host places on its window: the thumbnails on the left, the selected
    /// page on the right. Open hands a document's path or URL to the content processor; every
    /// content the downloader reports that has a thumbnail is added to the list. Commands and the
    /// page view's mouse position are handed on to the host.
    /// </summary>
    [ComVisible(false)]
    public class EvveDexVWControl : UserControl
    {
        private Thumbs thumbs;
        private ImageControl imageControl;
        private Downloader downloader;
        private ContentProcessor processor;

        public event Types.OnCommandDelegate OnCommand;
        public event OnStatusDelegate OnStatus;

        public EvveDexVWControl()
        {
            // The codec table must exist before the processor types any image.
            LEADUtils.InitCodecs();

            thumbs = new Thumbs();
            thumbs.Dock = DockStyle.Fill;
            thumbs.OnThumbSelect += new Thumbs.OnThumbSelectDelegate(Thumbs_OnThumbSelect);
            imageControl = new ImageControl();
            imageControl.Dock = DockStyle.Fill;
            imageControl.OnStatus += new OnStatusDelegate(ImageControl_OnStatus);
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.FixedPanel = FixedPanel.Panel1;
            split.SplitterDistance = Thumbs.ThumbSize.Width + 40;
            split.Panel1.Controls.Add(thumbs);
            split.Panel2.Controls.Add(imageControl);
            Controls.Add(split);

            // The handler's target is this control, so the downloader invokes it on the UI thread.
            downloader = new Downloader(this);
            downloader.OnDownloadFileEvent += new Types.OnDownloadFileDelegate(Downloader_OnDownloadFile);
            downloader.OnCommandEvent += new Types.OnCommandDelegate(Downloader_OnCommand);
            processor = new ContentProcessor(downloader);
        }

        /// <summary>
        /// Processes the document at the given path or URL in the background.
        /// </summary>
        public void Open(string url)
        {
            // The handle must exist before the processor's thread asks whether to invoke on it.
            if (!IsHandleCreated)
                CreateHandle();
            processor.Process(new Content(url, null));
        }

        /// <summary>
        /// The text of the key from ObtaVan's strings, or the key itself when there is none.
        /// </summary>
        public string GetLanguageValue(string key)
        {
            return ObtaVan.Resource.ResourceManager.GetString(key) ?? key;
        }

        private void Downloader_OnDownloadFile(Content content)
        {
            if (!content.HideThumb)
                thumbs.AddThumb(content);
        }

        private void Downloader_OnCommand(string command)
        {
            if (OnCommand != null) OnCommand(command);
        }

        private void ImageControl_OnStatus(string status)
        {
            if (OnStatus != null) OnStatus(status);
        }

        private void Thumbs_OnThumbSelect(Content content)
        {
            imageControl.ShowContent(content);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopped, not waited for (ContentProcessor.Dispose joins its thread): that thread may
                // be handing a content to this UI thread, which would then wait on it for ever.
                processor.Stop();
                LEADUtils.FreeCodecs();
            }
            base.Dispose(disposing);
        }
    }
}
