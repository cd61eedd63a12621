/*
 * Static helpers for a WinForms app: they find and create a scratch folder for the app under a
 * known folder or the system temp path, build unique file and export folder names inside it, empty
 * or delete folder trees, pick a free file name, map MIME types to extensions, highlight search
 * text in a RichTextBox and open files through the shell. GetTempPath is the root that
 * GetTempPathExport and GetTempFile build on, so each of their calls checks the folder again and
 * creates it if needed. GetKnownFolderPath turns any failure into an empty string, and GetTempPath
 * treats that as the signal to fall back to Path.GetTempPath.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.ComponentModel;
namespace FenroMex
{
    public class Utils
    {
        /// <summary>
        /// The shell allocates the returned path string, so the caller must release it with
        /// FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);
        /// <summary>
        /// Returns the folder path, or an empty string on any failure, including a failing HRESULT,
        /// because the outer catch swallows every exception.
        /// </summary>
        static string GetKnownFolderPath(Guid knownFolderId)
        {
            try
            {
                IntPtr pszPath = IntPtr.Zero;
                try
                {
                    int hr = SHGetKnownFolderPath(knownFolderId, 0, IntPtr.Zero, out pszPath);
                    if (hr >= 0)
                        return Marshal.PtrToStringAuto(pszPath);

                    // Turns a failing HRESULT into an exception so that the outer catch returns
                    // the empty result; the finally block still runs first.
                    throw Marshal.GetExceptionForHR(hr);
                }
                finally
                {
                    // Runs on both the success and the failure path; PtrToStringAuto has already
                    // copied the text into a managed string.
                    if (pszPath != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(pszPath);
                }
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Highlights each non-overlapping match of word, ignoring case. For example, the text
        /// "aaaa" with word "aa" yields matches at 0 and 2 only, because the search resumes at
        /// index + word.Length.
        /// </summary>
        public static void HighlightText(RichTextBox myRtb, string word)
        {
            int selectionStart = myRtb.SelectionStart, startIndex = 0, index;

            myRtb.SuspendLayout();

            string text = myRtb.Text;
            // Without this guard an empty word would match at startIndex every time without
            // advancing, and the loop would never end.
            if (word.Length > 0)
            {
                while ((index = text.IndexOf(word, startIndex, StringComparison.InvariantCultureIgnoreCase)) != -1)
                {
                    myRtb.Select(index, word.Length);
                    myRtb.SelectionColor = System.Drawing.Color.Black;
                    myRtb.SelectionBackColor = System.Drawing.Color.Yellow;
                    startIndex = index + word.Length;
                }
            }
            // Restores the caret and collapses the selection so that the last match is not left
            // selected; with a zero-length selection the colours below apply to newly typed text,
            // not to the highlighted matches.
            myRtb.SelectionStart = selectionStart;
            myRtb.SelectionLength = 0;
            myRtb.SelectionColor = System.Drawing.Color.Black;
            myRtb.SelectionBackColor = System.Drawing.Color.White;
            myRtb.ResumeLayout();
        }
        /// <summary>
        /// Returns the known-folder path, or the system temp path, joined with EvveDexRMS, and
        /// creates that folder if it is missing.
        /// </summary>
        public static string GetTempPath()
        {
            string path = GetKnownFolderPath(new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16"));
            if (string.IsNullOrEmpty(path))
                path = Path.GetTempPath();
            string tmp = Path.Combine(path, "EvveDexRMS");
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(tmp))
                Directory.CreateDirectory(tmp);
            return tmp;
        }
        /// <summary>
        /// Each call creates a new folder named Export_ plus a fresh GUID, so every export gets its
        /// own empty folder.
        /// </summary>
        public static string GetTempPathExport()
        {
            string path = GetTempPath();
            path = Path.Combine(path, string.Format("Export_{0}", Guid.NewGuid()));
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>
        /// Only builds a name and creates no file. For example, GetTempFile(".PDF") gives the temp
        /// root joined with VW&lt;guid&gt;.pdf; a null or empty ext gives a name with no extension.
        /// </summary>
        public static string GetTempFile(string ext)
        {
            string f = Path.Combine(GetTempPath(), "VW" + Guid.NewGuid().ToString());
            if (!string.IsNullOrEmpty(ext))
            {
                f = f + "." + ext.TrimStart('.').ToLower();
            }
            return f;
        }
        /// <summary>
        /// The contents are cleared first because Directory.Delete without the recursive flag fails
        /// on a folder that is not empty.
        /// </summary>
        public static void RemoveFolder(string folderName)
        {
            ClearFolder(folderName);
            Directory.Delete(folderName);
        }
        /// <summary>
        /// Deletes all files, then empties and removes each subfolder depth-first; folderName
        /// itself is kept. An exception on any item stops the walk and leaves the folder partly
        /// cleared.
        /// </summary>
        public static void ClearFolder(string folderName)
        {
            DirectoryInfo dir = new DirectoryInfo(folderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                ClearFolder(di.FullName);
                di.Delete();
            }
        }
        /// <summary>
        /// Returns the first name that does not exist. For example, if report.pdf and report(1).pdf
        /// both exist, the result is report(2).pdf.
        /// </summary>
        public static string GetNextFileName(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            int i = 0;
            while (File.Exists(fileName))
            {
                // The first collision inserts "(1)" before the extension; each later one replaces
                // "(i)" plus the extension with the next number.
                if (i == 0)
                    fileName = fileName.Insert(fileName.Length - ext.Length, "(" + (++i) + ")");
                else
                    fileName = fileName.Replace("(" + i + ")" + ext, "(" + (++i) + ")" + ext);
            }
            return fileName;
        }

        public static string ContentTypeToExt(string contentType)
        {
            string ext = null;
            // Reads the extension registered for the MIME type under HKEY_CLASSES_ROOT; a missing
            // key or value leaves ext null.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type\" + contentType, false))
            {
                object value = key != null ? key.GetValue("Extension") : null;
                if (value != null)
                    ext = value.ToString();
            }
            // A value made only of whitespace trims to empty and falls through to the built-in
            // table below.
            if (!string.IsNullOrEmpty(ext))
                ext = ext.Trim();
            if (!string.IsNullOrEmpty(ext))
                return ext;
            // A null or empty content type yields "", while an unknown non-empty type yields null.
            if (string.IsNullOrEmpty(contentType))
                return "";
            // Fallback table of whole-string, case-insensitive matches; a type that carries
            // parameters, such as "text/plain; charset=utf-8", matches no entry.
            if (contentType.Equals("image/tiff", StringComparison.InvariantCultureIgnoreCase))
                ext = ".tif";
            else if (contentType.Equals("image/tif", StringComparison.InvariantCultureIgnoreCase))
                ext = ".tif";
            else if (contentType.Equals("image/tiff-fx", StringComparison.InvariantCultureIgnoreCase))
                ext = ".tif";

            else if (contentType.Equals("image/jpeg", StringComparison.InvariantCultureIgnoreCase))
                ext = ".jpg";
            else if (contentType.Equals("image/pjpeg", StringComparison.InvariantCultureIgnoreCase))
                ext = ".jpg";
            else if (contentType.Equals("image/jpg", StringComparison.InvariantCultureIgnoreCase))
                ext = ".jpg";

            else if (contentType.Equals("image/gif", StringComparison.InvariantCultureIgnoreCase))
                ext = ".gif";
            else if (contentType.Equals("image/png", StringComparison.InvariantCultureIgnoreCase))
                ext = ".png";

            else if (contentType.Equals("text/plain", StringComparison.InvariantCultureIgnoreCase))
                ext = ".txt";

            else if (contentType.Equals("text/html", StringComparison.InvariantCultureIgnoreCase))
                ext = ".html";
            else if (contentType.Equals("message/rfc822", StringComparison.InvariantCultureIgnoreCase))
                ext = ".mht";
            else if (contentType.Equals("text/htm", StringComparison.InvariantCultureIgnoreCase))
                ext = ".htm";

            else if (contentType.Equals("text/css", StringComparison.InvariantCultureIgnoreCase))
                ext = ".css";

            else if (contentType.Equals("text/csv", StringComparison.InvariantCultureIgnoreCase))
                ext = ".csv";

            else if (contentType.Equals("text/xml", StringComparison.InvariantCultureIgnoreCase))
                ext = ".xml";
            else if (contentType.Equals("text/xml-external-parsed-entity", StringComparison.InvariantCultureIgnoreCase))
                ext = ".xml";
            else if (contentType.Equals("text/xsl", StringComparison.InvariantCultureIgnoreCase))
                ext = ".xml";

            else if (contentType.Equals("application/rtf", StringComparison.InvariantCultureIgnoreCase))
                ext = ".rtf";
            else if (contentType.Equals("text/rtf", StringComparison.InvariantCultureIgnoreCase))
                ext = ".rtf";
            else if (contentType.Equals("text/richtext", StringComparison.InvariantCultureIgnoreCase))
                ext = ".rtf";

            else if (contentType.Equals("application/pdf", StringComparison.InvariantCultureIgnoreCase))
                ext = ".pdf";

            else if (contentType.Equals("application/powerpoint", StringComparison.InvariantCultureIgnoreCase))
                ext = ".ppt";
            else if (contentType.Equals("application/vnd.ms-powerpoint", StringComparison.InvariantCultureIgnoreCase))
                ext = ".ppt";

            else if (contentType.Equals("application/project", StringComparison.InvariantCultureIgnoreCase))
                ext = ".mpp";
            else if (contentType.Equals("application/vnd.ms-project", StringComparison.InvariantCultureIgnoreCase))
                ext = ".mpp";

            else if (contentType.Equals("application/vnd.openxmlformats-officedocument.presentationml.presentation", StringComparison.InvariantCultureIgnoreCase))
                ext = ".pptx";

            else if (contentType.Equals("application/visio", StringComparison.InvariantCultureIgnoreCase))
                ext = ".vsd";
            else if (contentType.Equals("application/vnd.visio", StringComparison.InvariantCultureIgnoreCase))
                ext = ".vsd";

            if (ext != null && ext.Equals(".tiff", StringComparison.InvariantCultureIgnoreCase))
                ext = ".tif";
            return ext;
        }
        /// <summary>
        /// Same as the overload below, but the caller does not learn whether an associated app was
        /// missing.
        /// </summary>
        public static void ShellExecute(string commandText)
        {
            bool b;
            ShellExecute(commandText, out b);
        }
        /// <summary>
        /// Sets noAssociatedApp to true for null input or for native error 1155. Any other
        /// Win32Exception is swallowed and leaves the flag false, while exceptions of other types
        /// propagate.
        /// </summary>
        public static void ShellExecute(string commandText, out bool noAssociatedApp)
        {
            noAssociatedApp = false;
            if (commandText == null)
            {
                noAssociatedApp = true;
                return;
            }
            Process p = new Process();
            p.StartInfo.FileName = commandText;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // With the shell, FileName can be a document or a URL that opens in its associated
            // program, not only an executable.
            p.StartInfo.UseShellExecute = true;
            try
            {
                p.Start();
            }
            catch (Win32Exception wex)
            {
                if (wex.NativeErrorCode == 1155)
                {
                    noAssociatedApp = true;
                }
            }
            finally
            {
                // Frees only the Process object; the started program keeps running.
                p.Dispose();
            }
        }
        /// <summary>
        /// A single Random instance shared by the whole app.
        /// </summary>
        public static Random Rnd = new Random();
    }
}
