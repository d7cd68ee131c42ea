namespace JalvaRa.Utils
{
    using JalvaRa.Diagnostics;
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// FileStream with locking.
    /// </summary>
    public class LockingFileStream : FileStream
    {
        /// <summary>
        /// Synchronize object.
        /// </summary>
        private object _synchronize;
        
        /// <summary>
        /// Stream lock status.
        /// </summary>
        private bool _streamLocked;

        /// <summary>
        /// Disposed status.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="LockingFileStream"/> class.
        /// </summary>
        /// <param name="path">Path of file to open.</param>
        /// <param name="mode">File mode.</param>
        /// <param name="access">File access.</param>
        /// <param name="share">Which shares to use.</param>
        public LockingFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
            // Guards _streamLocked so Unlock and Dispose do not both release the range.
            _synchronize = new object();
            // A Read share already keeps others from writing, so no byte-range lock is taken. Any
            // other share mode locks the whole file at its current length, and bytes added later
            // fall outside the range.
            if (share == FileShare.Read)
            {
                _streamLocked = false;
                return;
            }

            Lock(0, Length);
            _streamLocked = true;
        }

        public bool Locked
        {
            get
            {
                return _streamLocked;
            }
        }

        /// <summary>
        /// Unlocks the stream if it hasn't been yet.
        /// </summary>
        public void Unlock()
        {
            lock (_synchronize)
            {
                // Releases 0..Length, which matches the constructor's range only while the length
                // is unchanged.
                Unlock(0, Length);
                _streamLocked = false;
            }
        }

        public bool Disposed
        {
            get
            {
                return _disposed;
            }
        }

        /// <summary>
        /// Dispose O/S resources.
        /// </summary>
        /// <param name="disposing">Indicates whether the method was called by the <see cref="Dispose()"/> method.</param>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The range is released only on explicit disposal, and before base.Dispose
                    // closes the handle, since unlocking needs the open stream.
                    lock (_synchronize)
                    {
                        if (_streamLocked)
                        {
                            Unlock(0, Length);
                            _streamLocked = false;
                        }
                    }
                }
                _disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Create FileStream with full exclusive lock if not MONO, else share read.
        /// </summary>
        /// <param name="filename">The filename filestream is opened for.</param>
        /// <returns>FileStream that is locked so the file can't be read or written by others.</returns>
        public static LockingFileStream GetFileStream(string filename)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            LockingFileStream fStream = null;

            if (!CommonUtils.IsMono)
            {
                // On Windows the Read share is tried first. If that open fails, the file is
                // reopened with a ReadWrite share and a lock over its whole length. An exception
                // from the second open reaches the caller. Mono has no fallback.
                try
                {
                    // Open the FileStream with read sharing to allow others read access.
                    fStream = new LockingFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                    trace.Log(FunctionTraceLevel.Verbose, "Locked file allowing others to read only.");
                }
                catch (Exception)
                {
                    // A quality exclusive lock could not be obtained so do it the old fashioned way.
                    fStream = new LockingFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    trace.Log(FunctionTraceLevel.Verbose, "Locked file with stream lock.");
                }
            }
            else
            {
                // Open the FileStream with read sharing to allow others read access.
                fStream = new LockingFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                trace.Log(FunctionTraceLevel.Verbose, "Locked file allowing others to read only - Mono.");
            }

            trace.Exit();

            return fStream;
        }
    }
}
