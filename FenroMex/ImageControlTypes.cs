namespace FenroMex
{
    public enum ZoomModeEnum { Normal, FitWidth, FitPage }

    public enum CenterModeEnum { None, Horizontal, Vertical, Both }

    public delegate void OnStatusDelegate(string status);
    public delegate void OnUpdateContentInfoDelegate(Content content);
    public delegate void OnUpdateStateDelegate();

    /// <summary>
    /// One extension the codec engine can open, with the MIME type registered for it (or null).
    /// </summary>
    public class LEADSupportedCodec
    {
        public string Extension { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// What a page view offers to the viewer control that holds it.
    /// </summary>
    public interface IContentControl
    {
        Content CurrentContent { get; set; }
        bool ShowContent(Content content);
        void Clear();
        void Save(string filename);
        bool SaveIsReady();
        bool PrintIsReady();
        void Find();
        bool FindIsReady();
    }
}
