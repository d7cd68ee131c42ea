using System;
using System.IO;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan
{
    /// <summary>
    /// Maintains state of file under construction - and lingering 
    /// a file under construction notification is always accepted - unless the file has recently been under construction 
    /// it will be recent if we had recently notified that it is changed
    /// also, the notification is sent by the app for often write operations - on every write
    ///
    /// If we immediately pick the file for upload when under construction notification ends, there is a high likelihood
    /// that upload with start again as soon as the rest of the writes are done - whereas just a 1-2 second delay is enough to have the upload succeed 
    /// for sure even if it started slightly in advance.
    /// </summary>
    class UnderConstructionEntry
    {
        private readonly DateTime _added;
        /// <summary>
        /// Null until Linger is called. After that it holds the moment lingering ends.
        /// </summary>
        private DateTime? _endLinger;
        private DateTime? _lastWriteTimeUtc;
        private readonly Object _syncLock = new Object();

        public UnderConstructionEntry()
        {
            _added = DateTime.UtcNow;
        }

        /// <summary>
        /// Repeated calls overwrite both values. Example: with 2 seconds, a call at 10:00:00 sets
        /// the end to 10:00:02, and a second call at 10:00:01 moves it to 10:00:03.
        /// </summary>
        public void Linger(FileSystemInfo matchInfo, uint underConstructionLingerSeconds)
        {
            //only one transition - from regular to lingering mode    - repeating expected     - see comment 
            lock (_syncLock)
            {
                _lastWriteTimeUtc = matchInfo.LastWriteTimeUtc;
                _endLinger = DateTime.UtcNow.AddSeconds(underConstructionLingerSeconds);
            }
        }

        public bool Lingering
        {
            get
            {
                lock (_syncLock)
                    return _endLinger.HasValue;
            }
        }

        public bool LingeringOver
        {
            get
            {
                lock (_syncLock)
                {
                    // The deadline is inclusive: at exactly _endLinger, lingering is over.
                    return _endLinger.HasValue && DateTime.UtcNow >= _endLinger.Value;
                }
            }
        }

        public bool FileUnchanged(string filePath)
        {
            try
            {
                var lastWriteTimeUtc = File.GetLastWriteTimeUtc(filePath);
                // If Linger never ran, _lastWriteTimeUtc is null and this comparison is false.
                return _lastWriteTimeUtc == lastWriteTimeUtc;
            }
            catch (Exception)
            {
                // A timestamp that cannot be read counts as changed.
                return false;
            }
        }

        public override string ToString()
        {
            lock (_syncLock)
                return $"UnderConstruction: _added {_added:MM/dd HH:mm:ss:fff}{(_endLinger.HasValue ? " end linger at " + _endLinger.Value.ToString("MM/dd HH:mm:ss:fff") : "")}";
        }
    }
}
