using System.IO;

namespace SyncCommon.FileSystem
{
    /// <summary>
    /// Reads a file through a FileStream that lets other programs read and write it meanwhile.
    /// </summary>
    public class FileStreamWrapper : IFileStreamWrapper
    {
        private FileStream _stream;

        public void Open(string fileName)
        {
            _stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public int ReadBytes(byte[] buffer, int offset, int length)
        {
            return _stream.Read(buffer, offset, length);
        }

        public long FileSize => _stream.Length;

        public void Close()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
