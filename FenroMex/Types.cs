namespace FenroMex.Types
{
    public delegate void OnDownloadFileDelegate(Content content);
    public delegate void OnDownloadFileProgressDelegate(Content content, uint current, uint total);
    public delegate void OnCommandDelegate(string command);
}
