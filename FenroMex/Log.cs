using System;
using System.IO;

namespace FenroMex
{
    /// <summary>
    /// Appends timestamped lines to the log file in the temp folder; callers on any thread share
    /// one lock, and a failed write is ignored.
    /// </summary>
    public static class Log
    {
        private static object _Lock = new object();

        public static string Filename { get { return Path.Combine(Utils.GetTempPath(), "FenroMex.log"); } }

        public static void Add(string text)
        {
            lock (_Lock)
            {
                try
                {
                    File.AppendAllText(Filename, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, text, Environment.NewLine));
                }
                catch
                {
                }
            }
        }
    }
}
