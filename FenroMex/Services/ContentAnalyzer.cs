using System;

namespace FenroMex.Services
{
    /// <summary>
    /// Types a content from its name and its declared MIME type; the first rule that matches wins.
    /// </summary>
    public static class ContentAnalyzer
    {
        /// <summary>
        /// ext is the name's extension (of the path for a web address), lower-case with its dot,
        /// else the one the content type maps to; ".datacrypt" gives the extension before it.
        /// </summary>
        public static ContentTypeEnum GetContentTypeInfo(string filename, string contentType, out string ext)
        {
            // Parameters such as "; charset=utf-8" take no part in the typing.
            string type = string.IsNullOrEmpty(contentType) ? contentType : contentType.Split(';')[0].Trim();

            string name = filename ?? "";
            Uri uri;
            if (name.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) && Uri.TryCreate(name, UriKind.Absolute, out uri))
                name = Uri.UnescapeDataString(uri.AbsolutePath);

            ext = GetExtension(name);
            // ".tiff" is written ".tif", as Utils.ContentTypeToExt gives it.
            if (ext == ".tiff")
                ext = ".tif";
            if (string.IsNullOrEmpty(ext))
                ext = Utils.ContentTypeToExt(type);

            if (ext == ".datacrypt")
            {
                ext = GetExtension(name.Substring(0, name.Length - ext.Length));
                return ContentTypeEnum.DataCrypt;
            }
            if (ext == ".evvedex")
                return ContentTypeEnum.EvveDex;
            if (ext == ".cab")
                return ContentTypeEnum.EvveDexCAB;
            if (ext == ".zip" || IsType(type, "application/zip", "application/x-zip", "application/x-zip-compressed"))
                return ContentTypeEnum.Zip;
            if (ext == ".pdf" || IsType(type, "application/pdf"))
                return ContentTypeEnum.Pdf;
            if (ext == ".xml" || IsType(type, "text/xml", "application/xml") || (type != null && type.EndsWith("+xml", StringComparison.InvariantCultureIgnoreCase)))
                return ContentTypeEnum.Xml;
            if (LEADUtils.IsLEADSupportedCodec(type, ref ext))
                return ContentTypeEnum.Image;
            if (type != null && (type.StartsWith("audio/", StringComparison.InvariantCultureIgnoreCase) || type.StartsWith("video/", StringComparison.InvariantCultureIgnoreCase)))
                return ContentTypeEnum.MultiMedia;
            return ContentTypeEnum.Unknown;
        }

        private static string GetExtension(string name)
        {
            // Both separators count, since names here may be Windows paths; Path.GetExtension is
            // not used as it throws on characters such as '"' that an address may hold.
            int dot = name.LastIndexOf('.');
            if (dot <= name.LastIndexOfAny(new char[] { '/', '\\' }) || dot == name.Length - 1)
                return null;
            return name.Substring(dot).ToLowerInvariant();
        }

        private static bool IsType(string type, params string[] types)
        {
            return type != null && Array.Exists(types, t => t.Equals(type, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
