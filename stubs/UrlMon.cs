// Stand-in for urlmon.dll's URLOpenStream (Windows URL monikers), built instead of FenroMex/UrlMon.cs on
// systems other than Windows. A managed GET through HttpWebRequest drives the caller's
// IBindStatusCallback the way urlmon does: OnStartBinding, IHttpNegotiate.BeginningTransaction and
// OnResponse (status code and raw response headers), OnProgress and OnDataAvailable with
// TYMED_ISTREAM chunks (first/intermediate/last flags), OnStopBinding. E_ABORT from OnProgress or
// OnDataAvailable stops the download; an HTTP error status gives no data.
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace FenroMex
{
    [ComVisible(false)]
    public static class UrlMon
    {
        private const uint BINDSTATUS_DOWNLOADINGDATA = 5;
        private const int ChunkSize = 8192;

        public static int URLOpenStream(object pCaller, string szURL, int dwReserved, IBindStatusCallback lpfnCB)
        {
            // This stub passes a null IBinding, unlike urlmon, which hands the callback a binding
            // object it can use to abort or query the download.
            lpfnCB.OnStartBinding(0, null);
            int hr = (int)HResult.S_OK;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(szURL);
                IHttpNegotiate negotiate = lpfnCB as IHttpNegotiate;
                string additional;
                if (negotiate != null)
                    negotiate.BeginningTransaction(szURL, null, 0, out additional);
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)e.Response;
                }

                StringBuilder headers = new StringBuilder();
                headers.AppendFormat("HTTP/{0} {1} {2}\r\n", response.ProtocolVersion, (int)response.StatusCode, response.StatusDescription);
                foreach (string name in response.Headers.AllKeys)
                    headers.AppendFormat("{0}: {1}\r\n", name, response.Headers[name]);
                headers.Append("\r\n");
                if (negotiate != null)
                    negotiate.OnResponse((uint)response.StatusCode, headers.ToString(), null, out additional);

                if ((int)response.StatusCode >= 400)
                    hr = (int)HResult.E_FAIL;
                else
                    hr = ReadData(response, lpfnCB, szURL);
            }
            catch (Exception)
            {
                hr = (int)HResult.E_FAIL;
            }
            finally
            {
                if (hr == (int)HResult.E_ABORT && request != null)
                    request.Abort();
                if (response != null)
                    response.Close();
            }
            lpfnCB.OnStopBinding(hr, null);
            return hr;
        }

        // Reads one chunk ahead, so the chunk before the end carries the last-data flag.
        private static int ReadData(HttpWebResponse response, IBindStatusCallback callback, string url)
        {
            uint total = response.ContentLength > 0 ? (uint)response.ContentLength : 0;
            uint done = 0;
            using (Stream stream = response.GetResponseStream())
            {
                byte[] chunk = ReadChunk(stream);
                bool first = true;
                while (true)
                {
                    byte[] next = chunk.Length > 0 ? ReadChunk(stream) : chunk;
                    bool last = next.Length == 0;
                    done += (uint)chunk.Length;
                    // This stub reports only BINDSTATUS_DOWNLOADINGDATA, while urlmon also reports
                    // other statuses, such as connecting and the beginning and end of the
                    // download.
                    if (callback.OnProgress(done, total, BINDSTATUS_DOWNLOADINGDATA, url) == (int)HResult.E_ABORT)
                        return (int)HResult.E_ABORT;

                    uint flags = first ? (uint)BSCF.BSCF_FIRSTDATANOTIFICATION : last ? 0 : (uint)BSCF.BSCF_INTERMEDIATEDATANOTIFICATION;
                    if (last)
                        flags |= (uint)(BSCF.BSCF_LASTDATANOTIFICATION | BSCF.BSCF_DATAFULLYAVAILABLE);
                    FORMATETC format = new FORMATETC { tymed = TYMED.TYMED_ISTREAM, lindex = -1, dwAspect = DVASPECT.DVASPECT_CONTENT };
                    STGMEDIUM medium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = Marshal.GetIUnknownForObject(new ChunkStream(chunk)) };
                    int res;
                    try
                    {
                        res = callback.OnDataAvailable(flags, done, ref format, ref medium);
                    }
                    finally
                    {
                        Marshal.Release(medium.unionmember);
                    }
                    if (res == (int)HResult.E_ABORT)
                        return res;
                    if (last)
                        return (int)HResult.S_OK;
                    first = false;
                    chunk = next;
                }
            }
        }

        private static byte[] ReadChunk(Stream stream)
        {
            byte[] buffer = new byte[ChunkSize];
            int read = stream.Read(buffer, 0, buffer.Length);
            Array.Resize(ref buffer, read);
            return buffer;
        }

        /// <summary>
        /// The IStream handed over with a chunk: reads the chunk's bytes, nothing more.
        /// </summary>
        private class ChunkStream : IStream
        {
            private byte[] _Data;
            private int _Position;

            public ChunkStream(byte[] data)
            {
                _Data = data;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int n = Math.Min(cb, _Data.Length - _Position);
                Array.Copy(_Data, _Position, pv, 0, n);
                _Position += n;
                if (pcbRead != IntPtr.Zero)
                    Marshal.WriteInt32(pcbRead, n);
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
            public void SetSize(long libNewSize) { throw new NotSupportedException(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void Commit(int grfCommitFlags) { }
            public void Revert() { throw new NotSupportedException(); }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
            public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
        }
    }
}
