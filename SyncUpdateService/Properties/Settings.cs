using System.Configuration;

namespace SyncUpdateService.Properties
{
    /// <summary>
    /// The service's settings, from the applicationSettings of SyncUpdateService.exe.config.
    /// SyncUpdateService.cs and SyncUserProcessInfo.cs name this class Settings.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// FunctionTraceLevel as a number (4: function entries and exits).
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("4")]
        public int TraceLevel => (int)this["TraceLevel"];

        /// <summary>
        /// An existing folder, or empty for the trace's default folder.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string TraceLogPath => (string)this["TraceLogPath"];

        [ApplicationScopedSetting, DefaultSettingValue("SyncUpdateService.log")]
        public string TraceLogFile => (string)this["TraceLogFile"];

        [ApplicationScopedSetting, DefaultSettingValue("10")]
        public uint MaxLogFileSizeInMB => (uint)this["MaxLogFileSizeInMB"];

        [ApplicationScopedSetting, DefaultSettingValue("5")]
        public int MaxNumOfLogsRetained => (int)this["MaxNumOfLogsRetained"];

        /// <summary>
        /// File names of the user programs found running before an update, separated by space,
        /// comma or semicolon.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("MeldaRixSync.exe")]
        public string SyncUserProcessNamesBeforeUpdate => (string)this["SyncUserProcessNamesBeforeUpdate"];

        /// <summary>
        /// File names of the user programs started again after an update.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("MeldaRixSync.exe")]
        public string SyncUserProcessNamesAfterUpdate => (string)this["SyncUserProcessNamesAfterUpdate"];

        [ApplicationScopedSetting, DefaultSettingValue("https://sync.meldarix.com/update/appcast.xml")]
        public string PredefinedLiveAppCastUrl => (string)this["PredefinedLiveAppCastUrl"];

        [ApplicationScopedSetting, DefaultSettingValue("https://sync.meldarixtest.com/update/appcast.xml")]
        public string PredefinedTestAppCastUrl => (string)this["PredefinedTestAppCastUrl"];
    }
}
