/*
 * Records a file path together with the reason it needs another pass. The copy constructor copies
 * the path string, and the hash combines the path and the reason.
 */
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan
{
    public class RetryFile
    {
        public enum RetryReason
        {
            Update,
            DownloadSync
        }

        public RetryFile(string fullFilePath, RetryReason reason)
        {
            FullFilePath = fullFilePath;
            Reason = reason;
        }

        public RetryFile(RetryFile retryFile) : this(retryFile.FullFilePath.SafeStringCopy(), retryFile.Reason)
        {

        }

        public string FullFilePath { get; private set; }
        public RetryReason Reason { get; private set; }

        /// <summary>
        /// Because the joined text is hashed, the same path under Update and under DownloadSync
        /// gives different hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return (FullFilePath + "_" + Reason.ToString()).GetHashCode();
        }
    }
}
