using System.IO;
using Patagames.Pdf.Net;

namespace FenroMex
{
    public static class PdfDocumentExtensions
    {
        /// <summary>
        /// Opens a PDF from its bytes, read with the managed file API, so paths with non-ASCII
        /// characters (and backslash paths mapped by Mono) open too.
        /// </summary>
        public static PdfDocument LoadUnicode(this string filename)
        {
            return PdfDocument.Load(File.ReadAllBytes(filename));
        }
    }
}
