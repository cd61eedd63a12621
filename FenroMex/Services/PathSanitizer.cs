using System;
using System.IO;
using System.Linq;

namespace FenroMex.Services
{
    /// <summary>
    /// Makes a file name received from outside safe to join to a local folder.
    /// </summary>
    public static class PathSanitizer
    {
        /// <summary>
        /// Keeps the last path part only, replaces every character that is invalid in a file name
        /// (on Windows or here) with replacement, and removes "..", so the name cannot leave the
        /// folder it is joined to.
        /// </summary>
        public static string SanitizeFilename(string filename, char replacement)
        {
            if (string.IsNullOrEmpty(filename))
                return filename;

            string name = filename.Substring(filename.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            char[] invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
            name = new string(name.Select(c => (c < 32 || invalid.Contains(c)) ? replacement : c).ToArray());
            while (name.Contains(".."))
                name = name.Replace("..", ".");
            return name.Trim();
        }
    }
}
