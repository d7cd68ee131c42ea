using System;
using System.IO;

namespace AppLimit.NetSparkle
{
    /// <summary>
    /// Represents a client item that is already downloaded and can be cached.
    /// </summary>
    internal class NetSparkleDownloadedItem : IDisposable
    {
        /// <summary>
        /// The UpdateVersionItem that hads been downloaded.
        /// </summary>
        public NetSparkleAppCastItem UpdateVersionItem;
        
        /// <summary>
        /// The downloaded VersionItem's file path.
        /// </summary>
        public string DownloadedFilePath;

        private bool _disposed;

        /// <summary>
        /// Check whether the File that has been downloaded is the dame update that is being requested and exists on disk.
        /// </summary>
        /// <param name="item">The item to check against.</param>
        public bool IsValidFor(NetSparkleAppCastItem item)
        {
            // Both conditions must hold: a matching feed item whose file was since deleted or
            // moved is not reused. UpdateVersionItem must be set before this is called, or it
            // throws.
            return UpdateVersionItem.CompareTo(item) == 0 && File.Exists(DownloadedFilePath);
        }

        public void Dispose()
        {
            // A second Dispose call is a no-op, so the file delete is attempted at most once.
            if (!_disposed)
            {
                // The flag is set before the delete, so a failed delete is not retried on a later
                // Dispose call.
                _disposed = true;

	            try
	            {
					// User may have executed, can't delete, or file name
					// has changed. It's ok though, because the worst that could happen
					// is the file will get redownloaded on the next install.
					File.Delete(DownloadedFilePath);
	            }
	            catch
	            {
		            // ignored
	            }
            }
        }
    }
}
