using System.Runtime.InteropServices;

namespace FenroMex
{
    /// <summary>
    /// URL moniker download of urlmon.dll; reports through the callback and returns when done.
    /// </summary>
    [ComVisible(false)]
    public static class UrlMon
    {
        [DllImport("urlmon.dll", CharSet = CharSet.Unicode)]
        public static extern int URLOpenStream([MarshalAs(UnmanagedType.IUnknown)] object pCaller, string szURL, int dwReserved, IBindStatusCallback lpfnCB);
    }
}
