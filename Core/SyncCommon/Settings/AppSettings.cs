using System;
using System.Collections.Generic;
using System.Globalization;
using JalvaRa.Diagnostics;
using SyncCommon.Settings.AppConfig;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings
{
    /// <summary>
    /// The program's own settings, read from its App.config (appSettings, or the monitor's
    /// userSettings) under the names of the properties. A missing or unreadable value reads as
    /// 0, false, null or an empty list.
    /// </summary>
    public static class AppSettings
    {
        private static readonly IKeyValueStoreRetriever Store = new AppConfigKeyValueStore();

        public static UserSettings User { get; } = new UserSettings();

        public static MeldaRixSettings MeldaRix { get; } = new MeldaRixSettings();

        public static OptionsSettings Options { get; } = new OptionsSettings();

        public static FilesSettings Files { get; } = new FilesSettings();

        private static T Get<T>(string name)
        {
            // Every property reads the store again on each access. default(T) makes a missing
            // value 0, false or null.
            return Store.GetValueOrDefault(new PersistKey<T>(name), default(T));
        }

        /// <summary>
        /// Logging; LogLevel is a FunctionTraceLevel name or number.
        /// </summary>
        public class UserSettings
        {
            public FunctionTraceLevel LogLevel
            {
                get
                {
                    // Names match ignoring case, and any number is also accepted, even one that no
                    // member has. Null or other text gives the value 0.
                    Enum.TryParse(Get<string>("LogLevel"), true, out FunctionTraceLevel level);
                    return level;
                }
            }

            public string LogPath => Get<string>("LogPath");

            public string TraceLogFile => Get<string>("TraceLogFile");

            public int MaxLogFileSizeInMb => Get<int>("MaxLogFileSizeInMb");

            public int MaxNumOfLogsRetained => Get<int>("MaxNumOfLogsRetained");

            public int MaxNumOfZipLogs => Get<int>("MaxNumOfZipLogs");
        }

        public class MeldaRixSettings
        {
            public string DefaultTld => Get<string>("DefaultTld");

            public string ClientId => Get<string>("ClientId");

            public string ClientSecret => Get<string>("ClientSecret");

            public bool EnableNPSSurvey => Get<bool>("EnableNPSSurvey");
        }

        /// <summary>
        /// Intervals and timeouts are in milliseconds, SurveyPollInterval is a TimeSpan and
        /// DownloadExpiration a number of days from now.
        /// </summary>
        public class OptionsSettings
        {
            public bool EnableAutoDeskBakFileVersioning => Get<bool>("EnableAutoDeskBakFileVersioning");

            public bool EnableFileRevisionsForAutoDeskDocuments => Get<bool>("EnableFileRevisionsForAutoDeskDocuments");

            public bool EnableFileRevisionsForOfficeDocuments => Get<bool>("EnableFileRevisionsForOfficeDocuments");

            public bool Expect100Continue => Get<bool>("Expect100Continue");

            public bool FileSystemCaseSensitive => Get<bool>("FileSystemCaseSensitive");

            public bool NotifyWhenDownloadOccurs => Get<bool>("NotifyWhenDownloadOccurs");

            public bool Optimization_WatcherOverflowExceptionFloodSuppression => Get<bool>("Optimization_WatcherOverflowExceptionFloodSuppression");

            public bool RequireLoginForDownload => Get<bool>("RequireLoginForDownload");

            public bool RequireUserInfoForDownload => Get<bool>("RequireUserInfoForDownload");

            public int BulkDownloadMaxBatchCount => Get<int>("BulkDownloadMaxBatchCount");

            public long BulkDownloadMaxBatchSize
            {
                get
                {
                    // The value is read as text and parsed with the invariant culture. A sign and
                    // surrounding white space are allowed, but "1,000" or a number beyond the
                    // range of long gives 0.
                    long.TryParse(Get<string>("BulkDownloadMaxBatchSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long size);
                    return size;
                }
            }

            public int DefaultConnectionLimit => Get<int>("DefaultConnectionLimit");

            /// <summary>
            /// This is worked out from local DateTime.Now on every read, so two reads differ. A
            /// value of 7 gives seven days from now, and a missing value gives now itself.
            /// </summary>
            public DateTime DownloadExpiration => DateTime.Now.AddDays(Get<int>("DownloadExpiration"));

            public int EncryptedDriveRetryInterval => Get<int>("EncryptedDriveRetryInterval");

            public int MaxConcurrentTransfers => Get<int>("MaxConcurrentTransfers");

            public int MaxDownloadsFromLink => Get<int>("MaxDownloadsFromLink");

            public int MaxSyncJobWorkers => Get<int>("MaxSyncJobWorkers");

            public int NetworkFailureRetryInterval => Get<int>("NetworkFailureRetryInterval");

            public TimeSpan SurveyPollInterval
            {
                get
                {
                    // This is invariant TimeSpan text: "00:05:00" is five minutes, while a bare
                    // "5" is five days. Text that cannot be parsed gives zero.
                    TimeSpan.TryParse(Get<string>("SurveyPollInterval"), CultureInfo.InvariantCulture, out TimeSpan interval);
                    return interval;
                }
            }

            public int Timeout => Get<int>("Timeout");
        }

        /// <summary>
        /// Lists separated by ';', matched exactly (case included).
        /// </summary>
        public class FilesSettings
        {
            public ICollection<string> AutoDeskDocumentExtensions => List("AutoDeskDocumentExtensions");

            public ICollection<string> OfficeDocumentExtensions => List("OfficeDocumentExtensions");

            public ICollection<string> ExcludedExtensions => List("ExcludedExtensions");

            public ICollection<string> ExcludedFilenames => List("ExcludedFilenames");

            private static ICollection<string> List(string name)
            {
                // A new set is built on every read. The default comparer is case-sensitive, and
                // "a;;b" drops the empty entry. White space is kept, so ".dwg; .bak" holds "
                // .bak".
                return new HashSet<string>((Get<string>(name) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }
}
