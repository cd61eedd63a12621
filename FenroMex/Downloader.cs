/*
 * Gets the file behind a Content item, either by downloading it or by finding it on disk, and
 * reports results to subscribers through three events. DownloadContent resets a manual-reset event
 * and then chooses a route. Command contents raise OnCommandEvent. URLs starting with http are
 * streamed through UrlMon.URLOpenStream with a DLCallback that receives the control's window
 * handle and the event. Any other URL is treated as a local path. CancelDownload sets the same
 * event. Each On...Handler method calls its subscribers one at a time and uses Control.Invoke when
 * a subscriber is a control owned by another thread.
 */
using FenroMex.Types;
using FenroMex.Services;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FenroMex
{
    [ComVisible(false)]
    public class Downloader
    {
        public Control Control { get; private set; }
        /// <summary>
        /// Starts unsignalled. DownloadContent resets it at the start of every call, so a
        /// CancelDownload made before a call is cleared by that call.
        /// </summary>
        private ManualResetEvent _StopEvent = new ManualResetEvent(false);

        public Downloader (Control ctrl)
        {
            Control = ctrl;
        }

        public event OnDownloadFileDelegate OnDownloadFileEvent;
        /// <summary>
        /// Subscribers are called one by one from GetInvocationList, so an exception from one is
        /// caught by the empty catch and the rest still run.
        /// </summary>
        public void OnDownloadFileHandler(Content content)
        {
            if (OnDownloadFileEvent != null)
            {
                foreach (Delegate d in OnDownloadFileEvent.GetInvocationList())
                {
                    // Only handlers whose target is a Control can be marshalled. Static handlers
                    // (null Target) and handlers on other objects run on the calling thread.
                    Control dl = d.Target as Control;
                    try
                    {
                        if (dl != null && dl.InvokeRequired)
                        {
                            // Invoke is synchronous, so this method waits until the control's
                            // thread has run the handler.
                            dl.Invoke(d, new object[] { content });
                        }
                        else
                        {
                            d.Method.Invoke(d.Target, new object[] { content });
                        }

                    }
                    catch { }
                }
            }
        }

        public event OnDownloadFileProgressDelegate OnDownloadFileProgressEvent;
        /// <summary>
        /// Uses the same per-subscriber dispatch as OnDownloadFileHandler, passing content, current
        /// and total in that order.
        /// </summary>
        public void OnDownloadFileProgressHandler(Content content, uint current, uint total)
        {
            if (OnDownloadFileProgressEvent != null)
            {
                foreach (Delegate d in OnDownloadFileProgressEvent.GetInvocationList())
                {
                    Control dl = d.Target as Control;
                    try
                    {
                        if (dl != null && dl.InvokeRequired)
                        {
                            dl.Invoke(d, new object[] { content, current, total });
                        }
                        else
                        {
                            d.Method.Invoke(d.Target, new object[] { content, current, total });
                        }

                    }
                    catch { }
                }
            }
        }

 
        public event OnCommandDelegate OnCommandEvent;
        /// <summary>
        /// Uses the same per-subscriber dispatch, with the command string as the only argument.
        /// </summary>
        public void OnCommandHandler(string command)
        {
            if (OnCommandEvent != null)
            {
                foreach (Delegate d in OnCommandEvent.GetInvocationList())
                {
                    Control dl = d.Target as Control;
                    try
                    {
                        if (dl != null && dl.InvokeRequired)
                        {
                            dl.Invoke(d, new object[] { command });
                        }
                        else
                        {
                            d.Method.Invoke(d.Target, new object[] { command});
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Only signals the shared event, which is handed to each DLCallback created in
        /// DownloadContent.
        /// </summary>
        public void CancelDownload()
        {
            _StopEvent.Set();
        }

        public void DownloadContent(Content content)
        {
            _StopEvent.Reset();

            // A content with a null URL does nothing and raises no event.
            if (!content.IsURLNull)
            {
                // For command contents the URL holds the command text, which goes to
                // OnCommandEvent instead of being fetched.
                if (content.IsCommand)
                {
                    OnCommandHandler(content.URL);
                    return;
                }

                if (content.URL.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) || content.URL.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
                {
                    DLCallback urlCallback = new DLCallback(content, Control.Handle, _StopEvent);
                    // The download is written to the temporary file, which then becomes the
                    // content's file once the download has succeeded (not when it was cancelled or
                    // failed).
                    if (UrlMon.URLOpenStream(null, content.URL, 0, urlCallback) == (int)HResult.S_OK)
                        content.SetFilename(content.TempFilename);
                }
                else
                {
                    // A path that does not exist leaves the content unchanged, with no filename
                    // set and no event raised.
                    if (System.IO.File.Exists(content.URL))
                    {
                        string ext;
                        // The type info comes from analysing the file at that path; the extension
                        // it finds is returned through ext and stored on the content.
                        content.ContentTypeInfo = ContentAnalyzer.GetContentTypeInfo(content.URL, content.ContentType, out ext);
                        content.Ext = ext;
                        content.SetFilename(content.URL);
                    }
                }
            }

            
        }

    }
}
