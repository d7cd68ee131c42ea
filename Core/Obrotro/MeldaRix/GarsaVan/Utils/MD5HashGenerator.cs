/*
 * Computes an MD5 hash of a file's contents as a string. The file is read through the injected
 * stream wrapper in 1 MiB blocks, each block is appended to the hash, and the hash is finalized
 * with an empty buffer. The wrapper is closed in a finally block, even if opening or reading
 * throws.
 */
using SyncCommon.FileSystem;
using MeldaRix.Api.Client.Security.Cryptography;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    class MD5HashGenerator
    {
        private readonly IFileStreamWrapper _fileStreamWrapper;

        /// <summary>
        /// Passed to Finalize with length 0, so finalization adds no further bytes.
        /// </summary>
        byte[] zeroBuffer = new byte[0];
        const int ReadBlockSize = 1048576;

        public MD5HashGenerator(IFileStreamWrapper fileStreamWrapper)
        {
            _fileStreamWrapper = fileStreamWrapper;
        }

        public string GetStringFromFile(string filename)
        {
            var md5 = MD5HashProviderFactory.GetHashProvider().CreateHash();
            var readBlock = new byte[ReadBlockSize];

            try
            {
                _fileStreamWrapper.Open(filename);
                long bytesLeft = _fileStreamWrapper.FileSize;
                // Stops on the size read at open, or earlier if ReadBytes returns 0 before that
                // many bytes are read.
                while (bytesLeft > 0)
                {
                    int actualRead = _fileStreamWrapper.ReadBytes(readBlock, 0, ReadBlockSize);
                    if (actualRead <= 0)
                        break;
                    md5.Append(readBlock, 0, actualRead);
                    bytesLeft -= actualRead;
                }
                md5.Finalize(zeroBuffer, 0, 0);
            }
            finally
            {
                _fileStreamWrapper.Close();
            }
            return md5.GetComputedHashAsString();
        }
    }
}
