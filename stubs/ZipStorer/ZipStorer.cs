// Stand-in for ZipStorer, the single-file zip library the batch download reads its zips with:
// only the members called, over System.IO.Compression.ZipArchive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.IO.Compression
{
    public class ZipStorer : IDisposable
    {
        public class ZipFileEntry
        {
            public string FilenameInZip;
            internal ZipArchiveEntry Entry;
        }

        private readonly ZipArchive _archive;

        private ZipStorer(ZipArchive archive)
        {
            _archive = archive;
        }

        public static ZipStorer Open(string filename, FileAccess access)
        {
            return Open(new FileStream(filename, FileMode.Open, access), access, false);
        }

        public static ZipStorer Open(Stream stream, FileAccess access, bool leaveOpen)
        {
            var mode = access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update;
            return new ZipStorer(new ZipArchive(stream, mode, leaveOpen));
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return _archive.Entries.Select(e => new ZipFileEntry { FilenameInZip = e.FullName, Entry = e }).ToList();
        }

        /// <summary>
        /// Writes the entry to the file, replacing it; false when the entry cannot be read or the
        /// file cannot be written.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            try
            {
                entry.Entry.ExtractToFile(filename, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}
