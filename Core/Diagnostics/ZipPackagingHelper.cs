using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace JalvaRa.Diagnostics
{
    /// <summary>
    /// Packs log files into a zip archive for FileTraceListener.
    /// </summary>
    public static class ZipPackagingHelper
    {
        /// <summary>
        /// Adds each readable file to directory\zipName and returns the files that went in; a file
        /// still held open by a writer is left out.
        /// </summary>
        public static List<FileInfo> ZipCompressLogs(FileInfo[] files, string directory, string zipName)
        {
            var compressed = new List<FileInfo>();
            using (var archive = ZipFile.Open(Path.Combine(directory, zipName), ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    try
                    {
                        using (var source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var entry = archive.CreateEntry(file.Name).Open())
                        {
                            source.CopyTo(entry);
                        }

                        compressed.Add(file);
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            return compressed;
        }
    }
}
