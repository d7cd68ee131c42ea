/*
 * Windows service that records the executing version in the registry at start, may restart sync
 * user processes after a recent upgrade, and then checks for updates on a background thread until
 * stopped. MainThread sleeps one poll period on the shared stop event and then passes a chain of
 * gates: policy flag, Remote Desktop Services role, cloud capabilities, proxy setup and check
 * interval. It then asks NetSparkleManager for an update and installs it once the user session
 * signals idle. OnStop sets the stop flag and event, saves version and session data to the
 * registry, then gives the thread 20 seconds to end.
 */
using AppLimit.NetSparkle;
using JalvaRa;
using JalvaRa.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Settings = SyncUpdateService.Properties.Settings;

namespace SyncUpdateService
{
    /// <summary>
    /// The worker thread and the stop signals are static fields, so all shared state lives at type
    /// level and the service instance only drives start and stop.
    /// </summary>
    public class SyncUpdateService : ServiceBase
    {
        // Registry 
        #region Registry

        protected const string LastUpdateCheckTimestampValueName = "LastUpdateCheckTimestampUTC"; 

        #endregion

        // AutoUpdate
        #region AutoUpdate

        /**
         * Minimum value allowed for the timer poll period in milliseconds (that is 30 seconds)
         */
        protected const long _minimumUpdateTimerPollPeriod = 30000;

        /**
         * Default value used for the timer poll period in milliseconds (that is 15 minutes).
         * Also the maximum value allowed for the timer poll period in milliseconds (to avoid corruption and stupid values).
         */
        protected const long _defaultUpdateTimerPollPeriod = 900000;

        /**
         * Value name for the override the timer poll period in seconds
         */
        protected const string _updateTimerPollPeriodValueName = "UpdateTimerPollPeriodSeconds";

        /// <summary>
        /// Set once the RDS opt-in registry value has been read. After that,
        /// IsAutoUpdateForRdsEnabled returns the cached result without touching the registry again,
        /// so a changed value takes effect only after the process restarts.
        /// </summary>
        private static volatile bool _bIsAutoUpdateForRdsEnabledAlreadyCalled = false;
        /// <summary>
        /// Cached RDS opt-in result; stays false unless a DWORD greater than 0 was found.
        /// </summary>
        private static volatile bool _bIsAutoUpdateForRdsEnabled = false;

        /**
         * The RemoteDesktopServices role has a value indicating its index for  Win32_ServerFeature queries
         */
        protected const int RemoteDesktopServicesRoleId = 18;

        /**
         * Default value for EnableAutoUpdate registry setting, if not set by admin.
         * 
         * Note: background autoupdate is enabled by default when running on user endpoint.
         */
        protected const bool _defaultEnableAutoUpdate = true;

        /**
         * Default value for AutoUpdateCheckIntervalHours registry setting, if not set by admin.
         */
        protected const int _defaultAutoUpdateCheckIntervalHours = 24;

        #endregion

        // Idle Management
        #region Idle Management

        /**
         * Name of the shared event advertising whether or not the Share user is idle
         */
        protected const string _cSessionIdleEventName = "Global\\MeldaRixSyncSessionIdleEvent";

        #endregion 

        // Service Initialization
        #region Service Initialization

        public SyncUpdateService()
        {
            // Sets the name the service control manager knows this service by.
            InitializeComponent();

            int traceLevel = Settings.Default.TraceLevel;
            string traceLogPath = Settings.Default.TraceLogPath;
            string traceLogFile = Settings.Default.TraceLogFile;
            // A configured log directory that does not exist is not passed on; an empty path is
            // handed to ConfigureTrace instead.
            if (!Directory.Exists(traceLogPath))
            {
                traceLogPath = String.Empty;
            }
            // A blank file name falls back to SyncUpdateService.log.
            if (String.IsNullOrEmpty(traceLogFile))
            {
                traceLogFile = "SyncUpdateService.log";
            }
            // The trace level setting is cast straight to FunctionTraceLevel, and the size and
            // retention limits come from the same settings.
            FunctionTrace.ConfigureTrace(
                (FunctionTraceLevel)traceLevel,
                traceLogPath,
                traceLogFile,
                Assembly.GetExecutingAssembly().GetName(),
                Settings.Default.MaxLogFileSizeInMB,
                Settings.Default.MaxNumOfLogsRetained);
        }

        #endregion

        // Service Control
        #region Service Control

        protected override void OnStart(string[] args)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                // Stored version info separates an ordinary start, including the first start after
                // an upgrade, from the very first start right after install.
                if (VersionHelper.IsVersionInfoWrittenInRegistry())
                {
                    // Service was already installed previously
                    VersionInfo previouslyWrittenInRegistryVersionInfo = VersionHelper.ReadVersionInfoFromRegistry();

                    // The previous info is read above before this write, because the write
                    // replaces it with the executing version and RestartSyncUserProcessesIfNeeded
                    // would lose the old one.
                    VersionHelper.WriteCurrentVersionInfoToRegistry();

                    RestartSyncUserProcessesIfNeeded(previouslyWrittenInRegistryVersionInfo);
                }
                else
                {
                    // Service install
                    /**
                     * When the UpdateService is installed, its OnStart runs.
                     * At this point no VersionInfo is written yet to the registry.
                     *
                     * Write the executing version to the registry, but do NOT call RestartSyncUserProcessesIfNeeded
                     * otherwise it would crash Sync during the installation if an update is being installed
                     */
                    ft.Log(FunctionTraceLevel.Info, "VersionInfo not present in HKLM registry => assume very first time UpdateService is running => do not restart Sync User Process(es)");
                    VersionHelper.WriteCurrentVersionInfoToRegistry();
                }

                // The worker starts only after the version bookkeeping. An exception above is
                // logged and skips this line, so the service then runs without polling.
                _mainThread.Start();
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
        }

        /// <summary>
        /// Signals the worker first so it can begin winding down, then persists state, then waits
        /// for the worker.
        /// </summary>
        protected override void OnStop()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                // The flag is set before the event, so when a wait on _stopEvent returns, the
                // worker's later check of _bStopRequested already sees true.
                _bStopRequested = true;

                // A manual-reset event stays signaled, so every later wait in MainThread and
                // WaitForOptimalTimeToDoAutoUpdate returns at once.
                _stopEvent.Set();

                // Refreshes the stored version info so the next OnStart compares against the
                // version that was just running.
                VersionHelper.WriteCurrentVersionInfoToRegistry();

                SessionManager sessionManager = new SessionManager();

                // Replaces the stored session list with a fresh snapshot. After an upgrade,
                // RestartSyncUserProcessesIfNeeded reads this list to know which sessions to
                // restart.
                sessionManager.DeleteSyncUserSessionInfosFromRegistry();
                sessionManager.RetrieveSyncUserSessionInfos();
                sessionManager.WriteSyncUserSessionInfosToRegistry();

                // Waits at most 20 seconds. On timeout the method carries on and returns without
                // the thread having ended.
                if (_mainThread.Join(20000))
                {
                    ft.Log(FunctionTraceLevel.Info, "MainThread terminated (expected)");
                }
                else
                {
                    ft.Error("MainThread not terminated within 20 seconds timeout => exiting anyway");
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
        }

        /// <summary>
        /// Restarts sync user processes only when two things hold: the stored version is older than
        /// the executing one, and the stored timestamp is within the last hour. Example: stored 2.1
        /// written 20 minutes ago with 2.2 executing leads to a restart. The same versions written
        /// two hours ago lead to no restart.
        /// </summary>
        protected void RestartSyncUserProcessesIfNeeded(VersionInfo previousRunVersionInfo)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bShouldRestartSynUserProcesses = false;

            if (VersionHelper.IsVersionInfoVersionOlderThanExecutingVersion(previousRunVersionInfo))
            {
                ft.Log(FunctionTraceLevel.Info, "Update detected");
                if (!VersionHelper.IsVersionInfoTimestampOlderThanOneHour(previousRunVersionInfo))
                {
                    ft.Log(FunctionTraceLevel.Info, "Update detected with timestamp less than one hour ago => restart Sync User Process(es)");
                    bShouldRestartSynUserProcesses = true;
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Info, "Update detected with timestamp more than one hour ago => do not restart Sync User Process(es)");
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Info, "Previous run VersionInfo version: {0} is not older than executing version: {1} => do not restart Sync User Process(es)", previousRunVersionInfo.Version, VersionHelper.ExecutingVersion);
            }

            if (bShouldRestartSynUserProcesses)
            {
                SessionManager sessionManager = new SessionManager();

                // The session list comes from the registry entries OnStop wrote before the
                // previous instance stopped, not from a live query.
                sessionManager.ReadSyncUserSessionsFromRegistry();
                sessionManager.RestartSyncUserProcesses();
            }

            ft.Exit();
        }

        #endregion

        // AutoUpdate helper functions
        #region AutoUpdate helper functions

        protected static void MainThread()
        {
            // Runs for the life of the service. Each pass waits the poll period first, so the
            // first update check comes one full period after start, and a `continue` on a failed
            // gate simply waits another period. Only the stop event, the stop flag after the idle
            // wait, or the RDS gate end the loop.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // One manager is kept across passes, so every branch of step 4 sets CanaryMaxVersion
            // explicitly and no value carries over from an earlier pass.
            NetSparkleManager netsparkleManager = new NetSparkleManager();

            while (true)
            {
                // Re-read each pass so a registry change to the override applies from the next
                // wait. The value is at most 900000, so the int cast below cannot overflow.
                long updateTimerPollPeriodInMilliseconds = GetUpdateTimerPollPeriodInMilliseconds();

                ft.Log(FunctionTraceLevel.Info, "Begin to wait {0} seconds for UpdateTimerPollPeriod...", updateTimerPollPeriodInMilliseconds / 1000);

                bool bStopping = false;

                // Returns true only when the stop event is signaled; false means the full period
                // elapsed.
                if (_stopEvent.WaitOne((int)updateTimerPollPeriodInMilliseconds))
                {
                    bStopping = true;
                }

                if (bStopping)
                {
                    ft.Log(FunctionTraceLevel.Info, "Stop event signaled => exiting poll loop...");
                    break;
                }

                ft.Log(FunctionTraceLevel.Info, "Finished to wait for UpdateTimerPollPeriod => starting update check...");

                // Step1: check if AutoUpdate is enabled by GPO
                if (!GetEnableAutoUpdate())
                {
                    ft.Log(FunctionTraceLevel.Info, "AutoUpdate is disabled via GPO setting => do nothing (continue polling)...");
                    continue;
                }

                // Step2: check if RemoteDesktopServices role is present
                if (IsRemoteDesktopServicesRolePresent() && !IsAutoUpdateForRdsEnabled)
                {
                    // Unlike the other gates, this ends the loop for good: the thread exits and no
                    // further checks run until the service restarts, while the service itself
                    // keeps running.
                    ft.Log(FunctionTraceLevel.Info, "AutoUpdate is disabled by default if Remote Desktop Services role is present => exiting poll loop...");
                    break;
                }

                // Sessions are looked up once per pass and shared with the capability, proxy,
                // idle-wait and install steps below.
                SessionManager sessionManager = new SessionManager();
                sessionManager.RetrieveSyncUserSessionInfos();

                // Step3: check if RefreshEnableAutoUpdate capability is true
                bool bRefreshEnableAutoUpdate = false;
                // A failed fetch and a false value are both treated as skipping this pass, not as
                // a stop.
                if (!UserCapabilitiesManager.Instance.RetrieveRefreshEnableAutoUpdateCapability(out bRefreshEnableAutoUpdate, sessionManager))
                {
                    ft.Log(FunctionTraceLevel.Info, "Unable to retrieve EnableAutoUpdate capability value from the cloud => do nothing (continue polling)...");
                    continue;
                }
                if (!bRefreshEnableAutoUpdate)
                {
                    ft.Log(FunctionTraceLevel.Info, "EnableAutoUpdate capability (cloud) is false => do nothing (continue polling)...");
                    continue;
                }

                // Step4: retrieve CanaryMaxVersion value from the cloud in case it is dynamically set; empty string or null means no canary
                string canaryMaxVersionStr;
                if (!UserCapabilitiesManager.Instance.RetrieveRefreshCanaryMaxVersionCapability(out canaryMaxVersionStr, sessionManager))
                {
                    ft.Log(FunctionTraceLevel.Info, "Unable to retrieve CanaryMaxVersion capability value from the cloud => assume no canary being used => continue checking for update with no canary");
                    netsparkleManager.CanaryMaxVersion = null;
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Info, "Retrieved CanaryMaxVersion capability from cloud: '{0}' (empty string means no canary)", canaryMaxVersionStr);
                    if (!String.IsNullOrEmpty(canaryMaxVersionStr))
                    {
                        try
                        {
                            // Version needs two to four dot-separated numeric parts. "3.1.0" gives
                            // a canary cap, while "abc" or "3" throws and is handled as no canary.
                            Version canaryMaxVersion = new Version(canaryMaxVersionStr);

                            netsparkleManager.CanaryMaxVersion = canaryMaxVersion;
                        }
                        catch (Exception ex)
                        {
                            ft.Except(ex);

                            ft.Error("CanaryMaxVersion capability: '{0}' string format is not a valid version string => assume no canary being used => continue checking for update with no canary",
                                canaryMaxVersionStr);
                            netsparkleManager.CanaryMaxVersion = null;
                        }
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Info, "Retrieved CanaryMaxVersion capability value is null or empty => assume no canary being used => continue checking for update with no canary");
                        netsparkleManager.CanaryMaxVersion = null;
                    }
                }

                // Step5: check if proxy configuration should be set via or reset from registry
                if (!ProxyManager.Instance.ConfigureProxyIfNeeded(netsparkleManager, sessionManager))
                {
                    // The check timestamp has not been touched at this point, so the next pass
                    // tries again without waiting for the check interval.
                    ft.Log(FunctionTraceLevel.Info, "ConfigureProxyIfNeeded failed => retry after UpdateTimerPollPeriod...");
                    continue;
                }

                ft.Log(FunctionTraceLevel.Info, "ConfigureProxyIfNeeded succeeded");

                // Step6: compare to policy last check timestamp stored in registry
                if (IsLastUpdateCheckTimestampOlderThanIntervalHours(GetAutoUpdateCheckIntervalHours()))
                {
                    // The timestamp is written before the check, so a check that fails or finds
                    // nothing still counts and the next one waits a full interval. Example: with
                    // interval 24 and a check at 08:00 UTC, passes before 08:00 the next day skip
                    // this block.
                    WriteLastUpdateCheckTimestampToRegistry(DateTime.UtcNow);

                    // Step7: Check if an update is available
                    NetSparkleAppCastItem latest = null;
                    // latest is read only when this returns true, and it is still checked for null
                    // below.
                    if (netsparkleManager.IsUpdateAvailable(out latest))
                    {
                        // Step8: wait until the remote session is idle for at least one minute
                        WaitForOptimalTimeToDoAutoUpdate(sessionManager);

                        // The idle wait can end through the stop event, so the flag is checked
                        // before any install starts.
                        if (_bStopRequested)
                        {
                            ft.Log("Stop requested => exiting poll loop...");
                            break;
                        }

                        // Step9: Do all user targets in sequence first register/show update UI, then NetSparkleManager.Client.DoBuiltInInstallerUpgrade(_latestAppCast)
                        if (latest != null)
                        {
                            // The install targets the session id SessionManager holds from the
                            // sessions retrieved this pass.
                            netsparkleManager.DoUpdate(latest, sessionManager.SyncUserSessionId);
                        }
                        else
                        {
                            ft.Error("Update is available but latest version information is not present (see previous traces) => do nothing");
                        }
                    }
                }
            } // while (true)

            ft.Exit();
        }

        /**
         * Determine from registry LastUpdateCheckTimestampUTC value and now whether the updateCheckInterval has elapsed
         */
        protected static bool IsLastUpdateCheckTimestampOlderThanIntervalHours(int intervalHours)
        {
            // Returns true in three cases. No timestamp is stored. It cannot be parsed, so the
            // read yields DateTime(0) and the elapsed time spans centuries. Or at least
            // intervalHours have passed. Example: last check 10 hours ago with interval 24 gives
            // 10 < 24, so false. Interval 0 gives true whenever the stored time is not in the
            // future.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool bOlder = false;

            if (!RegistryHelper.CheckStringValueExist(LastUpdateCheckTimestampValueName))
            {
                ft.Log(FunctionTraceLevel.Info, "LastUpdateCheckTimestampUTC value not found in HKLM registry => assume older => return true");
                bOlder = true;
            }
            else
            {
                DateTime lastUpdateCheckTimestampUTC = ReadLastUpdateCheckTimestampFromRegistry();
                DateTime nowUTC = DateTime.UtcNow;
                ft.Log(FunctionTraceLevel.Info, "LastUpdateCheckTimestampUTC: {0} CurrentUTC: {1}", lastUpdateCheckTimestampUTC, nowUTC);

                // Takes a second UtcNow reading rather than nowUTC, so the logged time can differ
                // slightly from the one compared.
                TimeSpan durationSinceLastCheckTimestamp = (DateTime.UtcNow - lastUpdateCheckTimestampUTC);

                if (durationSinceLastCheckTimestamp.TotalHours >= intervalHours)
                {
                    ft.Log(FunctionTraceLevel.Info, "DurationFromPreviousCheck (hours): {0} is >= IntervalHours: {1} => return true", durationSinceLastCheckTimestamp.TotalHours, intervalHours);
                    bOlder = true;
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Info, "DurationFromPreviousCheck (hours): {0} is < IntervalHours: {1} => return false", durationSinceLastCheckTimestamp.TotalHours, intervalHours);
                    bOlder = false;
                }
            }

            ft.Exit();
            return bOlder;
        }

        protected static void WriteLastUpdateCheckTimestampToRegistry(DateTime utcTimestamp)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Stored with DateTime.ToString in the current culture's default format, which
            // ReadLastUpdateCheckTimestampFromRegistry parses back with DateTime.Parse.
            RegistryHelper.WriteStringValue(LastUpdateCheckTimestampValueName, utcTimestamp.ToString());

            ft.Exit();
        }

        protected static DateTime ReadLastUpdateCheckTimestampFromRegistry()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // The fallback of tick 0 (year 1) makes a missing or unreadable value look very old,
            // so the interval check returns true.
            DateTime lastUpdateCheckTimestampUTC = new DateTime(0);

            try
            {
                lastUpdateCheckTimestampUTC = DateTime.Parse(RegistryHelper.ReadStringValue(LastUpdateCheckTimestampValueName));
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
            return lastUpdateCheckTimestampUTC;
        }

        /**
         * Returns the Timer Poll Period in Milliseconds to use for the Update Check
         */
        protected static long GetUpdateTimerPollPeriodInMilliseconds()
        {
            // An override of 0, or no value at all, keeps the 15-minute default. Any other value
            // is converted to milliseconds and clamped between 30 s and 15 min. Example: 10
            // becomes 10000, then 30000; 120 becomes 120000; 3600 becomes 3600000, then 900000; a
            // negative value also clamps to 30000.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            long pollPeriodInMilliseconds = _defaultUpdateTimerPollPeriod;

            long updateTimerPollPeriodOverrideInMilliseconds = GetUpdateTimerPollPeriodOverrideInSeconds();
            if (updateTimerPollPeriodOverrideInMilliseconds != 0)
            {
                // Convert Override from Seconds to Millseconds
                updateTimerPollPeriodOverrideInMilliseconds = updateTimerPollPeriodOverrideInMilliseconds * 1000;

                // The int override was widened to long before the multiplication, so even the
                // largest DWORD value does not overflow ahead of clamping.
                if (updateTimerPollPeriodOverrideInMilliseconds < _minimumUpdateTimerPollPeriod)
                {
                    updateTimerPollPeriodOverrideInMilliseconds = _minimumUpdateTimerPollPeriod;
                }

                if (updateTimerPollPeriodOverrideInMilliseconds > _defaultUpdateTimerPollPeriod)
                {
                    updateTimerPollPeriodOverrideInMilliseconds = _defaultUpdateTimerPollPeriod;
                }

                pollPeriodInMilliseconds = updateTimerPollPeriodOverrideInMilliseconds;
            }

            ft.Log("UpdateTimerPollPeriod (in seconds): {0}", pollPeriodInMilliseconds / 1000);
            ft.Exit();
            return pollPeriodInMilliseconds;
        }

        /// <summary>
        /// Returns 0 when the DWORD value is absent, which the caller reads as no override; an
        /// explicit 0 is treated the same way.
        /// </summary>
        protected static int GetUpdateTimerPollPeriodOverrideInSeconds()
        {
            int updateTimerPollPeriodOverrideInSeconds = 0;

            if (RegistryHelper.CheckDWordValueExist(_updateTimerPollPeriodValueName))
            {
                updateTimerPollPeriodOverrideInSeconds = RegistryHelper.ReadDWordValue(_updateTimerPollPeriodValueName);
            }

            return updateTimerPollPeriodOverrideInSeconds;
        }

        /**
         * Return value of EnableAutoUpdate policy setting or its default value if not present/null.
         */
        protected static bool GetEnableAutoUpdate()
        {
            // A policy value of 0 disables and any other value enables. A missing value or an
            // exception while reading keeps the default, which is enabled.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool bEnableAutoUpdate = _defaultEnableAutoUpdate;

            try
            {
                // Don't use Settings.Default.EnableAutoUpdate since it's cached
                int? enableAutoUpdate = SyncCommon.Settings.Settings.Policy.EnableAutoUpdate;
                if (enableAutoUpdate != null)
                {
                    bEnableAutoUpdate = (enableAutoUpdate == 0) ? false : true;
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Log("EnableAutoUpdate: {0}", bEnableAutoUpdate);
            ft.Exit();
            return bEnableAutoUpdate;
        }

        /**
         * Return value of AutoUpdateCheckIntervalHours policy setting or its default value if not present/null.
         *
         * Note: AutoUpdateCheckIntervalHours is stored in hours not in seconds, unlike UpdateTimerPollPeriod that is in seconds but only for debug overriding.
         */
        protected static int GetAutoUpdateCheckIntervalHours()
        {
            // A missing value or a read exception gives 24 hours. Negatives become 0, which makes
            // every poll pass the interval check. Example: -5 gives 0; 48 gives 48.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            int autoUpdateCheckIntervalHours = _defaultAutoUpdateCheckIntervalHours;

            try
            {
                // Don't use Settings.Default.AutoUpdateCheckIntervalHours since it's cached
                int? autoUpdateCheckIntervalHoursOpt = SyncCommon.Settings.Settings.Policy.AutoUpdateCheckIntervalHours;
                if (autoUpdateCheckIntervalHoursOpt != null)
                {
                    autoUpdateCheckIntervalHours = autoUpdateCheckIntervalHoursOpt.Value;
                    if (autoUpdateCheckIntervalHours < 0)
                    {
                        autoUpdateCheckIntervalHours = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Log("AutoUpdateCheckIntervalHours: {0}", autoUpdateCheckIntervalHours);
            ft.Exit();
            return autoUpdateCheckIntervalHours;
        }

        /// <summary>
        /// Blocks until the sync user session signals idle, the service is stopping, or about an
        /// hour passes. It returns normally in every case, and the caller checks _bStopRequested
        /// afterward. Called with null, it fetches sessions itself. It returns at once when there
        /// are no sync user sessions or the idle event does not exist.
        /// </summary>
        protected static void WaitForOptimalTimeToDoAutoUpdate(SessionManager sessionManager = null)
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            if (sessionManager == null)
            {
                sessionManager = new SessionManager();
                sessionManager.RetrieveSyncUserSessionInfos();
            }

            if (sessionManager.SyncUserSessionIds.Count == 0)
            {
                // Session0 is never idle, so check that we have a sync user session
                ft.Log("No sync user session found => optimal time to do an AutoUpdate => return immediately");
                ft.Exit();
                return;
            }

            try
            {
                // Note: the sync client components signal *this* event by SetEvent() and its global name (the same everywhere) is defined in _cSessionIdleEventName
                // Important: make sure it matches exactly to use the *same* Event object
                ft.Log(FunctionTraceLevel.Info, "Begin to wait up to one hour for sync user session to be idle for at least one minute...");

                bool bFinished = false;
                bool bStopping = false;
                // 360 rounds of 10 seconds give the one-hour cap: 60 * 60 / 10 = 360, and 360 * 10
                // s = 3600 s.
                for (int iter = 0; iter < (60 * 60 / 10); iter++)
                {
                    try
                    {
                        // The event is reopened every round, so one created after the wait began
                        // is still picked up. If it does not exist in a round, the wait ends there
                        // and the update proceeds.
                        using (EventWaitHandle sessionIdleEvent = EventWaitHandle.OpenExisting(_cSessionIdleEventName))
                        {
                            // WaitAny reports the lowest signaled index, so a stop wins over idle
                            // when both are set. The timeout result matches neither branch, and
                            // the loop goes round again.
                            int eventIndex = WaitHandle.WaitAny(new WaitHandle[] { _stopEvent, sessionIdleEvent }, 10 * 1000);
                            if (eventIndex == 0)
                            {
                                // Stop requested
                                bStopping = true;
                                break;
                            }
                            else if (eventIndex == 1)
                            {
                                // Session idle
                                bFinished = true;
                                break;
                            }

                            // Timeout
                        }
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        ft.Log("SessionIdle event not found (iteration: {0} => return", iter);
                        bFinished = true;
                        break;
                    }
                }

                if (bFinished)
                {
                    ft.Log(FunctionTraceLevel.Info, "Finished to wait for sync user session to be idle for at least one minute");
                }
                else if (bStopping)
                {
                    ft.Log(FunctionTraceLevel.Info, "Stop event signaled while waiting up to one hour for sync user session to be idle for at least one minute...");
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Info, "Timeout while waiting up to one hour for sync user session to be idle for at least one minute...");                    
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit();
        }

        /// <summary>
        /// Enumerates every Win32_ServerFeature instance through WMI and matches its ID property
        /// against RemoteDesktopServicesRoleId. A ManagementException leaves the result false; one
        /// whose message contains "Not found" is not logged.
        /// </summary>
        protected static bool IsRemoteDesktopServicesRolePresent()
        {
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool bRDSPresent = false;

            using (var searcher = new ManagementClass(@"Win32_ServerFeature"))
            {
                try
                {
                    // Loop through each ServerFeature
                    foreach (var feature in searcher.GetInstances())
                    {
                        // ID comes back as a boxed UInt32, so it is unboxed to that exact type
                        // before the comparison with the int constant.
                        if (((UInt32)((ManagementObject)feature)["ID"]) == RemoteDesktopServicesRoleId)
                        {
                            bRDSPresent = true;
                        }
                    }
                }
                catch (ManagementException mex)
                {
                    // Not found is fine the role just isn't installed
                    if (!mex.Message.Contains("Not found"))
                    {
                        ft.Except(mex);
                    }
                }
            }

            ft.Log("IsRemoteDesktopServicesRolePresent is {0}", bRDSPresent ? "true" : "false");
            ft.Exit();
            return bRDSPresent;
        }

        /// <summary>
        /// Reads the EnableAutoUpdateForRDS value under HKLM once. Only a DWORD greater than 0
        /// enables it. A missing key or value, another value type, 0, a negative number or an
        /// exception leaves it false.
        /// </summary>
        protected static bool IsAutoUpdateForRdsEnabled
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (_bIsAutoUpdateForRdsEnabledAlreadyCalled)
                {
                    ft.Log(FunctionTraceLevel.Info, "IsAutoUpdateForRdsEnabled is {0}", _bIsAutoUpdateForRdsEnabled ? "true" : "false");
                    ft.Exit();
                    return _bIsAutoUpdateForRdsEnabled;
                }

                const string registrySubkey = @"SOFTWARE\Obrotro\MeldaRix\SyncUpdate";
                try
                {
                    using (var hKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registrySubkey))
                    {
                        if (hKey != null)
                        {
                            object enableAutoUpdate = hKey.GetValue("EnableAutoUpdateForRDS", null);
                            // GetValueKind is checked before the int cast, so a string or binary
                            // value is never unboxed as int.
                            if (enableAutoUpdate != null && hKey.GetValueKind("EnableAutoUpdateForRDS") == Microsoft.Win32.RegistryValueKind.DWord && (int)enableAutoUpdate > 0)
                            {
                                _bIsAutoUpdateForRdsEnabled = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ft.Except(ex);
                }

                // Marked as read even after an exception, so a failed read is not retried and the
                // result stays false.
                _bIsAutoUpdateForRdsEnabledAlreadyCalled = true;

                ft.Log("IsAutoUpdateForRdsEnabled is {0}", _bIsAutoUpdateForRdsEnabled ? "true" : "false");
                ft.Exit();
                return _bIsAutoUpdateForRdsEnabled;
            }
        }

        #endregion
        
        #region Miscellaneous Legacy Functions

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Disposes the component container when disposing and it exists, then lets ServiceBase
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        { 
            this.ServiceName = "ctxMeldaRixSyncUpdate";
        }

        #endregion

        #region Logging Shared by all Threads in this Service

        /// <summary>
        /// Created when the type is initialized and shared by all instances; OnStart starts it and
        /// OnStop joins it.
        /// </summary>
        protected static Thread _mainThread = new Thread(MainThread); 

        #endregion

        #region Service Control Variables Shared by all Threads in this Service

        /// <summary>
        /// Starts unsignaled; once OnStop sets it, it stays set for the rest of the process.
        /// </summary>
        protected static ManualResetEvent _stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Read by MainThread after the idle wait, because that wait can also return when the
        /// session goes idle or times out.
        /// </summary>
        protected static volatile bool _bStopRequested = false; 

        #endregion
    }
}
