namespace FenroMex
{
    /// <summary>
    /// Kind of a content, as ContentAnalyzer types it; ContentProcessor picks its handling from it.
    /// </summary>
    public enum ContentTypeEnum
    {
        NotDefined,
        Unknown,
        UseParent,
        Image,
        Pdf,
        Xml,
        Zip,
        EvveDex,
        EvveDexCAB,
        DataCrypt,
        MultiMedia
    }
}
