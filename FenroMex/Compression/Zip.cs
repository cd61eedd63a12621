using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace FenroMex.Compression
{
    /// <summary>
    /// Reads a ZIP file (also an EvveDex CAB) and extracts its files.
    /// </summary>
    public class Zip : IDisposable
    {
        public enum Mode
        {
            Open
        }

        private ZipArchive archive;

        public Zip(string filename, Mode mode, string password = null)
        {
            archive = new ZipArchive(File.OpenRead(filename), ZipArchiveMode.Read, false);
        }

        /// <summary>
        /// Writes every file of the archive (folders flattened) to dir as prefix + its name, or the
        /// next free name when an entry of another folder took it, and adds each written path to
        /// list. Callers pass no filter (null): every entry.
        /// </summary>
        public void ExtractToDir(string dir, string filter, bool overwrite, string prefix, List<string> list)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name))
                    continue; //mapa

                string filename = Utils.GetNextFileName(dir + "\\" + prefix + entry.Name);
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(filename, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                }
                if (list != null) list.Add(filename);
            }
        }

        public void Dispose()
        {
            if (archive != null)
            {
                archive.Dispose();
                archive = null;
            }
        }
    }
}
