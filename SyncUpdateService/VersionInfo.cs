/*
 * Mutable version and timestamp pair passed to and from the registry helpers;
 * ReadVersionInfoFromRegistry fills it with defaults, then overwrites both fields after a
 * successful read.
 */
using System;

namespace SyncUpdateService
{
    public class VersionInfo
    {
        private Version _version;
        private DateTime _timestamp;

        public VersionInfo(Version version, DateTime timestamp)
        {
            _version = version;
            _timestamp = timestamp;
        }

        public Version Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public DateTime Timestamp
        {
            get { return _timestamp; }
            set { _timestamp = value; }
        }
    }
}
