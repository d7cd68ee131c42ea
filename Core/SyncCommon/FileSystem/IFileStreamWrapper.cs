namespace SyncCommon.FileSystem
{
    //should not be used for writing streams, only for reading.
    //returned from CSFSAPI.DownloadFileAsStream which needs to be mocked for testing and is not tied to ioservice.
    public interface IFileStreamWrapper
    {
        /// <summary>
        /// Open is expected before ReadBytes or FileSize, and Close after the last read.
        /// </summary>
        void Open(string fileName);
        /// <summary>
        /// Follows Stream.Read style: offset and length index into buffer, and the return is the
        /// count actually read.
        /// </summary>
        int ReadBytes(byte[] buffer, int offset, int length);
        long FileSize { get; }
        void Close();
    }
}
