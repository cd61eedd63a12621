/*
 * Receives the asynchronous URL-moniker callbacks for one download and writes the delivered bytes
 * to a temporary file. The binder reports the start of the binding, the HTTP response, and then
 * one or more data chunks as IStream media. It finishes with a stop notification. OnProgress and
 * OnDataAvailable poll the caller's stop event and return E_ABORT once it is signalled. The output
 * file stays open in _Stream from the first-data notification until the last-data notification,
 * OnStopBinding or Dispose, whichever comes first. The authentication, window, security and
 * service interfaces mostly log and decline.
 */
using System;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace FenroMex
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class DLCallback: IBindStatusCallback,IHttpNegotiate,IAuthenticate,IWindowForBindingUI,IHttpSecurity,IServiceProvider, IDisposable
	{
		/// <summary>
		/// Set in OnStartBinding and cleared in OnStopBinding; nothing in this class calls into it.
		/// </summary>
		private IBinding _IBinding = null;
        /// <summary>
        /// Non-null only between a first-data notification and the point where the file is closed.
        /// </summary>
        private FileStream _Stream = null;
        /// <summary>
        /// Owned by the caller; Dispose drops the reference without closing the event.
        /// </summary>
        private ManualResetEvent _StopEvent = null;

        /// <summary>
        /// Handed out by GetWindow; IntPtr.Zero makes that call fail.
        /// </summary>
        private IntPtr _Hwnd = IntPtr.Zero;

        private Content Content { get; set; }
        /// <summary>
        /// content must be non-null before data arrives, because OnDataAvailable reads Ext and sets
        /// TempFilename on it.
        /// </summary>
        public DLCallback(Content content, IntPtr hwnd, ManualResetEvent stopEvent)
        {
            Content = content;
            _Hwnd = hwnd;
            _StopEvent = stopEvent;
        }
        ~DLCallback()
        {
            Dispose(false);
        }
		public void Dispose()
		{
            Dispose(true);
            GC.SuppressFinalize(this);
		}
        /// <summary>
        /// Only the managed path closes the stream; with disposing false nothing is touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                if (_Stream != null)
                {
                    _Stream.Close();
                    _Stream.Dispose();
                    _Stream = null;
                }
                Content = null;
                _StopEvent = null;
            }
        }
        private bool IsDownloadCanceled()
		{
			// A zero timeout tests the event without blocking. _StopEvent is null after Dispose,
			// so this must not run then.
			return (_StopEvent.WaitOne(0, false));
		}
        //*****************************************************************************
		//IBindStatusCallback : Begin
		//*****************************************************************************
		public int GetBindInfo(out uint grfBINDF, IntPtr bindinfo)
		{
			// Returns a fixed bind-flag value and leaves the bindinfo structure untouched.
			grfBINDF = 0x20A0;

            return (0);
		}
		public int OnStartBinding(uint dwReserved, IBinding pib)
		{
            _IBinding = pib;
			return (0);
		}
		public int OnStopBinding(int hresult, string szError)
		{
            // Runs after success, failure or abort alike, so a half-written file is closed here;
            // the file itself stays on disk.
            _IBinding = null;
            if (_Stream != null)
            {
                _Stream.Close();
                _Stream.Dispose();
                _Stream = null;
            }
            return (0);
		}
		public int GetPriority(out int nPriority)
		{
			nPriority = 0;
			// No priority is supplied; the out value is zeroed only to satisfy the signature.
			return ((int)HResult.E_NOTIMPL);
		}
		public int OnLowResource(uint reserved)
		{
			return ((int)HResult.E_NOTIMPL);
		}
		public int OnProgress(uint ulProgress, uint ulProgressMax, uint ulStatusCode, string szStatusText)
		{
			if (IsDownloadCanceled())
			{
				return ((int)HResult.E_ABORT);
			}
			return (0);
		}
        /// <summary>
        /// Builds a trace string: the raw value in parentheses, then the name of each recognised
        /// flag that is set, each followed by a space.
        /// </summary>
        private string BSCF2Str(uint grfBSCF)
        {
            string s = "(" + grfBSCF.ToString() + ") ";
            if ((grfBSCF & (uint)BSCF.BSCF_FIRSTDATANOTIFICATION) == (uint)BSCF.BSCF_FIRSTDATANOTIFICATION)
            {
                s += "BSCF_FIRSTDATANOTIFICATION ";
            }
            if ((grfBSCF & (uint)BSCF.BSCF_INTERMEDIATEDATANOTIFICATION) == (uint)BSCF.BSCF_INTERMEDIATEDATANOTIFICATION)
            {
                s += "BSCF_INTERMEDIATEDATANOTIFICATION ";
            }
            if ((grfBSCF & (uint)BSCF.BSCF_LASTDATANOTIFICATION) == (uint)BSCF.BSCF_LASTDATANOTIFICATION)
            {
                s += "BSCF_LASTDATANOTIFICATION ";
            }
            if ((grfBSCF & (uint)BSCF.BSCF_DATAFULLYAVAILABLE) == (uint)BSCF.BSCF_DATAFULLYAVAILABLE)
            {
                s += "BSCF_DATAFULLYAVAILABLE ";
            }
            if ((grfBSCF & (uint)BSCF.BSCF_AVAILABLEDATASIZEUNKNOWN) == (uint)BSCF.BSCF_AVAILABLEDATASIZEUNKNOWN)
            {
                s += "BSCF_AVAILABLEDATASIZEUNKNOWN ";
            }
            return (s);
        }
        public int OnDataAvailable(uint grfBSCF, uint dwSize, ref FORMATETC formatetc, ref STGMEDIUM stgmed)
		{
			if (IsDownloadCanceled())
			{
				return ((int)HResult.E_ABORT);
			}

			// Only IStream media are read; every other medium fails the call with E_FAIL.
			switch (stgmed.tymed)
			{
				case TYMED.TYMED_NULL: return ((int)HResult.E_FAIL);
				case TYMED.TYMED_GDI: return ((int)HResult.E_FAIL);
				case TYMED.TYMED_MFPICT: return ((int)HResult.E_FAIL);
				case TYMED.TYMED_ENHMF: return ((int)HResult.E_FAIL);
				case TYMED.TYMED_HGLOBAL: return ((int)HResult.E_FAIL);
				case TYMED.TYMED_FILE: return ((int)HResult.E_FAIL);
				case TYMED.TYMED_ISTREAM:
					{
                        // The first chunk picks a fresh temp path with Content.Ext appended and
                        // opens it with FileMode.Create, so an existing file of that name is
                        // truncated.
                        if ((grfBSCF & (uint)BSCF.BSCF_FIRSTDATANOTIFICATION) == (uint)BSCF.BSCF_FIRSTDATANOTIFICATION)
                        {
                            Content.SetTempFilename(Utils.GetTempFile(null) + Content.Ext);

                            _Stream = new FileStream(Content.TempFilename, FileMode.Create, FileAccess.Write);
                        }
                        // If no first-data notification opened a file, or the file was already
                        // closed, the chunk is discarded but S_OK is still returned.
                        if (_Stream != null)
						{
							ComStream comStream = new ComStream((IStream)Marshal.GetObjectForIUnknown(stgmed.unionmember));

							// Uses a 32 KB buffer; the loop drains everything currently readable
							// until Read returns 0.
							byte[] buffer = new byte[64 * 512];

							int read = 0;
							while ((read = comStream.Read(buffer, 0, buffer.Length)) > 0)
							{
                                _Stream.Write(buffer, 0, read);
							}

							comStream.Close();
                            comStream.Dispose();
						}
                        // Closing on the last notification flushes the file so it is complete
                        // before OnStopBinding runs.
                        if ((grfBSCF & (uint)BSCF.BSCF_LASTDATANOTIFICATION) == (uint)BSCF.BSCF_LASTDATANOTIFICATION && _Stream != null)
						{
                            _Stream.Close();
                            _Stream.Dispose();
                            _Stream = null;
                        }
                        return ((int)HResult.S_OK);
					}
				case TYMED.TYMED_ISTORAGE: return ((int)HResult.E_FAIL);
				default: return ((int)HResult.E_FAIL);
			}
        }
		public int OnObjectAvailable(Guid iid, IntPtr punk)
		{
			return ((int)HResult.E_NOTIMPL);
		}
		//*****************************************************************************
		//IBindStatusCallback : End
		//*****************************************************************************
        //*****************************************************************************
        //IHttpNegotiate : BEGIN
        //*****************************************************************************
        public int BeginningTransaction(string szURL, string szHeaders, uint dwReserved, out string szAdditionalHeaders)
        {
            // Adds no extra request headers.
            szAdditionalHeaders = null;
            return ((int)HResult.S_OK);
        }
        public int OnResponse(uint dwResponseCode, string szResponseHeaders, string szRequestHeaders, out string szAdditionalRequestHeaders)
        {
            // Passes the status code and response headers along with the same Content that
            // OnDataAvailable fills.
            FenroMex.Services.DownloadProcessor.Process(Content, dwResponseCode, szResponseHeaders);

            szAdditionalRequestHeaders = null;
            return ((int)HResult.S_OK);
        }
        //*****************************************************************************
        //IHttpNegotiate : END
        //*****************************************************************************
        //IAuthenticate : Begin
        public int Authenticate(ref IntPtr hwnd, ref string szUserName, ref string szPassWord)
        {
            Log.Add("DLCallback: IAuthenticate.Authenticate return=E_NOTIMPL");
            return ((int)HResult.E_NOTIMPL);
        }
        //IAuthenticate : End
        //IWindowForBindingUI : Begin
        public int GetWindow(ref Guid guidReason, out IntPtr hwnd)
        {
            // The out parameter is assigned first, so it is set on both the failure and the
            // success path.
            hwnd = _Hwnd;

            if (hwnd == IntPtr.Zero)
            {
                Log.Add("DLCallback: IWindowForBindingUI.GetWindow guidReason=" + guidReason.ToString() + " return=E_FAIL");
                return ((int)HResult.E_FAIL);
            }
            return ((int)HResult.S_OK);
        }
        //IWindowForBindingUI : End
        //IHttpSecurity : Begin
        public int OnSecurityProblem(uint dwProblem)
        {
            // Logs the problem code, then returns S_FALSE.
            Log.Add("DLCallback: IHttpSecurity.OnSecurityProblem dwProblem=" + dwProblem.ToString());
            return ((int)HResult.S_FALSE);
        }
        //IHttpSecurity : End
        //IServiceProvider : Begin
        public int QueryService(ref Guid rsid, ref Guid iid, out object obj)
        {
            Log.Add("DLCallback: IServiceProvider.QueryService rsid=" + rsid.ToString() + " iid=" + iid.ToString());
            // Offers no services; every query is logged and fails with a null object.
            obj = null;
            return ((int)HResult.E_FAIL);
        }
        //IServiceProvider : End
    }
}
