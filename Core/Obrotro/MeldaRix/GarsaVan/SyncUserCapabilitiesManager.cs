/*
 * Keeps a per-user snapshot of server-side sync capabilities current and applies what follows from
 * it. A background loop, started by the constructor, wakes on a signal or after 20 minutes and,
 * unless paused or disposed, runs a fetch on the thread pool. A fetch publishes a default snapshot
 * and fills it from several server calls. It then runs the selective-sync, remote-wipe, downgrade
 * and migration checks, and copies the values to Settings only if the capabilities call marked the
 * snapshot fetched. Configuration and network events set the pause flag, and GetEnableSync and
 * GetEnableFileLocking read the snapshot, falling back to Settings or to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Extensions;
using Obrotro.MeldaRix.GarsaVan.Migration;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;
using SyncCommon;
using SyncCommon.Settings;
using SyncCommon.Utils;

namespace Obrotro.MeldaRix.GarsaVan
{
    public class SyncUserCapabilitiesManager : IDisposable
    {
        /// <summary>
        /// Period, counted in fetches, of the remote-wipe check once its counter has cycled; the
        /// counter itself is _skippedRemoteWipeChecks.
        /// </summary>
        private const int CheckRemoteWipeMultiplier = 3;
        
        /// <summary>
        /// Mutable result of one fetch. The instance stored in _syncUserCapabilities is the one the
        /// fetch keeps writing into, so readers can see its fields change while a fetch runs.
        /// </summary>
        protected class SyncUserCapabilities
        {
            /// <summary>
            /// True only when the server response carried EnableAutoUpdate; it decides both the
            /// write to Settings and whether the two readers trust this snapshot.
            /// </summary>
            internal bool Fetched { get; set; }
            internal bool EnableAutoUpdate { get; set; }
            internal bool RequireLoginOnDownload { get; set; }
            internal string CanaryMaxVersion { get; set; }
            internal bool EnableSync { get; set; }
            internal bool EnableFileLocking { get; set; }
            internal string MacCanaryMaxVersion { get; set; }
            /// <summary>
            /// Stays null unless the server sent ConcurrentTransferLimit.
            /// </summary>
            internal int? MaxConcurrentTransfers { get; set; }
            internal TimeSpan RemoteChangePollInterval { get; set; }
        }

        private volatile bool _disposed;
        /// <summary>
        /// Longest wait between fetches when no signal comes; every signal restarts this wait.
        /// </summary>
        private readonly TimeSpan _waiTimeSpan = new TimeSpan(0, 20, 0);
        /// <summary>
        /// Set by Pause, Unpause and Dispose to wake ScheduleLoop early.
        /// </summary>
        private readonly AutoResetSignal _signal = new AutoResetSignal();
        /// <summary>
        /// Starts paused, so no fetch runs until a configured or network-available event, or a
        /// direct Unpause call.
        /// </summary>
        private bool _paused = true;
        private readonly object _pausedLock = new object();
        private readonly object _capabilitesLock = new object();
        private SyncUserCapabilities _syncUserCapabilities;

        private readonly IMeldaRixApiProvider _sfApiProvider;
        private readonly SyncEngineService _syncEngineService;
        private readonly ISyncEventService _eventService;

        /// <summary>
        /// Starts at -2 so the first increment gives -1 and the first check runs at once.
        /// </summary>
        private int _skippedRemoteWipeChecks = -2;
        /// <summary>
        /// Checked between fetch steps so that a pause or disposal cuts a running fetch short.
        /// </summary>
        private bool ShouldFinish { get { return IsPaused() || _disposed; } }

        /// <summary>
        /// Held while a fetch says that sync is enabled again and while a helper reports it
        /// disabled, so that a helper that read the old value cannot report it after the fetch.
        /// </summary>
        internal readonly object SyncEnabledLock = new object();

        /// <summary>
        /// Subscribes before starting the loop; the loop begins paused, so nothing is fetched until
        /// an unpausing event arrives.
        /// </summary>
        public SyncUserCapabilitiesManager(IMeldaRixApiProvider sfApiProvider, SyncEngineService syncEngineService, ISyncEventService eventService)
        {
            _sfApiProvider = sfApiProvider;
            _syncEngineService = syncEngineService;
            _eventService = eventService;

            _eventService.Subscribe(new SyncEventHandler<SyncConfiguredEvent>(HandleConfiguredEvent));
            _eventService.Subscribe(new SyncEventHandler<SyncUnconfiguredEvent>(HandleUnconfiguredEvent));
            _eventService.Subscribe(new SyncEventHandler<NetworkAvailableEvent>(HandleNetworkAvailable));
            _eventService.Subscribe(new SyncEventHandler<NetworkUnavailableEvent>(HandleNetworkUnavailable));

            // Not awaited: control returns to the constructor at the method's first await, and the
            // loop keeps running in the background until Dispose.
            ScheduleLoop();
        }

        /// <summary>
        /// These four handlers share one pause flag, so the most recent of them decides it; this
        /// one and HandleNetworkAvailable both clear it.
        /// </summary>
        private void HandleConfiguredEvent(SyncConfiguredEvent obj)
        {
            Unpause();
        }

        private void HandleUnconfiguredEvent(SyncUnconfiguredEvent obj)
        {
            Pause();
        }

        private void HandleNetworkAvailable(NetworkAvailableEvent obj)
        {
            Unpause();
        }

        private void HandleNetworkUnavailable(NetworkUnavailableEvent obj)
        {
            Pause();
        }

        public void Unpause()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Signalling after clearing the flag lets the loop fetch at once instead of waiting up
            // to 20 minutes.
            SetPaused(false);
            _signal.Set();
            trace.Exit();
        }

        public void Pause()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // The signal wakes the loop, which sees the flag and skips; a fetch already running
            // stops at its next ShouldFinish check.
            SetPaused(true);
            _signal.Set();
            trace.Exit();
        }

        private bool ShouldCheckRemoteWipe()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Trace: the first call turns -2 into -1 and returns true; the next calls give 0, 1
            // and 2 and return false; the one after reaches 3, resets to 0 and returns true.
            // Checks thus run on calls 1, 5, 8, 11 and so on.
            _skippedRemoteWipeChecks++;
            if (_skippedRemoteWipeChecks == -1)
                return true;

            if (_skippedRemoteWipeChecks >= CheckRemoteWipeMultiplier)
            {
                _skippedRemoteWipeChecks = 0;
                return true;
            }

            trace.Log("Remote wipe check skipped. The Checkcounter is at {0} of {1}", _skippedRemoteWipeChecks, CheckRemoteWipeMultiplier);
            trace.Exit();
            return false;
        }


        private async Task ScheduleLoop()
        {
            Task signaled = _signal.Wait();
            while (!_disposed)
            {
                // The delay task is new on each pass, so after any signal the 20-minute interval
                // starts over.
                Task t = await Task.WhenAny(signaled, Task.Delay(_waiTimeSpan));
                // A fresh wait is taken only once the current one has completed; after a timeout
                // the same pending wait is reused.
                if (t == signaled)
                    signaled = _signal.Wait();

                // Wakeups from Pause and Dispose land here and are skipped; after Dispose the
                // while condition then ends the loop.
                if (ShouldFinish)
                    continue;

                // Fire-and-forget on the thread pool: the loop does not wait for the fetch, so
                // another signal can start a second fetch while one is still running.
                Task.Run(() => FetchUserCapabilities()).Forget();
            }
        }

        /// <summary>
        /// Fetches the user's sync capabilities from the server and stores them
        /// </summary>
        private void FetchUserCapabilities()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // Publishing a default snapshot first means readers see Fetched false, and fall
                // back, until this fetch sets it.
                CreateSyncUserCapabilities();
                if (ShouldFinish)
                    return;

                FetchAllSyncUserCapabilitiesFromCloud();
                if (ShouldFinish)
                    return;

                // Reached only if not paused or disposed after the cloud step; the write itself is
                // skipped unless Fetched is true.
                WriteSyncUserCapabilitiesToHkcuRegistryOrMacDefaults();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }

        private void CreateSyncUserCapabilities()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            var syncUserCapabilities = new SyncUserCapabilities
            {
                // default values if no custom fetching needed
                Fetched = false,
                EnableAutoUpdate = false,
                CanaryMaxVersion = string.Empty,
                
                // default values
                EnableSync = true,
                EnableFileLocking = false,
                MacCanaryMaxVersion = string.Empty
            };
            SetUserCapabilites(syncUserCapabilities);
            trace.Exit();
        }
        
        private void FetchAllSyncUserCapabilitiesFromCloud()
        {
            // Works on the object CreateSyncUserCapabilities just published; it is null only if no
            // snapshot was ever stored.
            SyncUserCapabilities syncUserCapabilities = GetUserCapabilites();
            if (syncUserCapabilities == null)
                return;

            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                MeldaRixApi api;
                // Without an API client the rest of this method is skipped, and since Fetched
                // stays false nothing is written to Settings either.
                if (!_sfApiProvider.TryGet(
                        new JalvaRa.API.ApiUsage { Reason = JalvaRa.API.SyncReason.SyncUserCapabilitiesManager },
                        out api))
                {
                    trace.Error("Unable to get MeldaRixApi");
                    return;
                }

                ApiResponse<SyncCapabilitiesGetResponse> response = api.ExecuteCall(new SyncCapabilitiesGetCall());
                if (!response.IsError)
                {
                    CopySyncUserCapabilities(syncUserCapabilities, response.Value, api);
                    // Sync that an earlier fetch stored as disabled is enabled again: this leaves the
                    // disabled status and its pause before the remote-wipe check below.
                    lock (SyncEnabledLock)
                    {
                        // The comparison is with the value persisted in Settings, so once a fetch
                        // has written EnableSync true there, later fetches no longer trigger this.
                        if (syncUserCapabilities.Fetched && syncUserCapabilities.EnableSync && !Settings.SyncCapabilities.EnableSync)
                            HandleSyncEnabledAgain();
                    }
                }
                else
                {
                    trace.Log("Unable to retrieve Sync capabilities with v3: {0} {1}", response.Error.CodeString, response.Error.Message);
                    if (response.Error.InnerException != null)
                        trace.Except(response.Error.InnerException);
                }

                // The job-based steps below run even when the capabilities call failed; a failed
                // GetAllJobs passes null, and the steps then skip their job work.
                List<SyncJob> jobs;
                JalvaRa.SyncEngine.SfResult sfResult = _syncEngineService.GetAllJobs(out jobs);
                // An exception from RemoveAllExcludedFolders goes to the catch below and skips
                // every later step of this fetch, including the store and the migration check.
                HandlePreventSelectiveSync(sfResult == JalvaRa.SyncEngine.SfResult.Ok ? jobs : null);
                HandleRemoteWipe(api, sfResult == JalvaRa.SyncEngine.SfResult.Ok ? jobs.FirstOrDefault() : null);
                CheckForDowngradedToClient(api, sfResult == JalvaRa.SyncEngine.SfResult.Ok ? jobs : null);
                GetRemoteChangePollInterval(syncUserCapabilities, api);
                // Stores back the object taken at the start; readers already saw its fields
                // change, because it was published before being filled.
                SetUserCapabilites(syncUserCapabilities);

                if (!Settings.Policy.DisableMigration)
                    MigrationChecker.GetInstance(_eventService).CheckNeedForMigrationSmbAccount(api);

                jobs.Dispose();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }

        private void CopySyncUserCapabilities(SyncUserCapabilities syncUserCapabilities, SyncCapabilitiesGetResponse capabilities, MeldaRixApi api)
        {
            if (ShouldFinish)
                return;

            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Fetched depends only on EnableAutoUpdate being present; other missing values fall
            // back to false without affecting it.
            if (capabilities.EnableAutoUpdate.HasValue)
            {
                syncUserCapabilities.EnableAutoUpdate = capabilities.EnableAutoUpdate.Value;
                syncUserCapabilities.Fetched = true;
            }
            else
            {
                syncUserCapabilities.EnableAutoUpdate = false;
                syncUserCapabilities.Fetched = false;
            }
            trace.Log("EnableAutoUpdate: {0}", syncUserCapabilities.EnableAutoUpdate);

            syncUserCapabilities.RequireLoginOnDownload = capabilities.RequireLoginOnDownload.HasValue ? capabilities.RequireLoginOnDownload.GetValueOrDefault() : false;
            trace.Log("RequireLoginOnDownload: {0}", syncUserCapabilities.RequireLoginOnDownload);

            bool enableSync = capabilities.EnableSync.HasValue ? capabilities.EnableSync.GetValueOrDefault() : false;
            trace.Log("EnableSync: {0}", enableSync);
            
            if (!enableSync)
            {
                // disabled sync can be overridden with the matching custom secret
                string customSecret = JalvaRa.API.Tool.GetCustomSharedSecret(false);
                // Null means the server call failed, and sync stays disabled. Both secrets must be
                // non-empty and equal, so two empty values do not enable sync.
                string customSecretOnServer = GetCustomerSecretFromServer(api);
                if (customSecretOnServer == null)
                {
                    trace.Error("Failed to check custom secret from server");
                }
                else if (!string.IsNullOrEmpty(customSecret) && !string.IsNullOrEmpty(customSecretOnServer) && customSecret == customSecretOnServer)
                {
                    enableSync = true;
                    trace.Log("EnableSyncOverrideKey matches => enable sync");
                }
                else
                {
                    trace.Log("EnableSyncOverrideKey does not match => disable sync");
                }
            }
            syncUserCapabilities.EnableSync = enableSync;

            // Example: a server limit of 4 with no policy override sets the engine to 4. An
            // override of 6 only logs the difference, and an override of 4 does nothing. A missing
            // limit leaves the engine as it was.
            if (capabilities.ConcurrentTransferLimit.HasValue)
            {
                syncUserCapabilities.MaxConcurrentTransfers = capabilities.ConcurrentTransferLimit.Value;
                trace.Log("ConcurrentTransferLimit: {0}", syncUserCapabilities.MaxConcurrentTransfers);

                int? maxConcurrentTransfersOverride = Settings.Policy.MaxConcurrentTransfersOverride;
                if (!maxConcurrentTransfersOverride.HasValue)
                {
                    _syncEngineService.SetConcurrentTransferLimit(syncUserCapabilities.MaxConcurrentTransfers.Value);
                    trace.Log("Set concurrent transfer limit to {0}", syncUserCapabilities.MaxConcurrentTransfers.Value);
                }
                else if (maxConcurrentTransfersOverride.Value != syncUserCapabilities.MaxConcurrentTransfers.Value)
                {
                    trace.Log("GPO MaxConcurrentTransfersOverride of {0} is different than Sync User Capabilities MaxConcurrentTransfers of {1}",
                              maxConcurrentTransfersOverride.Value, syncUserCapabilities.MaxConcurrentTransfers.Value);
                }
            }
            else
            {
                trace.Log("Unable to fetch capability ConcurrentTransferLimit => using config file default");
            }

            syncUserCapabilities.EnableFileLocking = capabilities.EnableFileLocking.HasValue ? capabilities.EnableFileLocking.GetValueOrDefault() : false;
            trace.Log("EnableFileLocking: {0}", syncUserCapabilities.EnableFileLocking);

            // Only the field for the running platform is filled; an empty server value keeps the
            // string.Empty default set in CreateSyncUserCapabilities.
            if (!SFSUtils.IsMono)
            {
                if (!string.IsNullOrEmpty(capabilities.CanaryMaxVersion))
                {
                    syncUserCapabilities.CanaryMaxVersion = capabilities.CanaryMaxVersion;
                }
                else
                {
                    trace.Log("Unable to fetch capability CanaryMaxVersion => set to empty string => no Canary (Canary is best effort)");
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(capabilities.MacCanaryMaxVersion))
                {
                    syncUserCapabilities.MacCanaryMaxVersion = capabilities.MacCanaryMaxVersion;
                    trace.Log("MacCanaryMaxVersion: '{0}'", syncUserCapabilities.MacCanaryMaxVersion);
                }
                else
                {
                    trace.Log("Unable to fetch capability MacCanaryMaxVersion => set to empty string => no Canary (Canary is best effort)");
                }
            }
            trace.Exit();
        }

        private string GetCustomerSecretFromServer(MeldaRixApi api)
        {
            // Returns string.Empty rather than null when stopping, so the caller treats it as a
            // mismatch and not as a failed call; null means the call returned an error.
            if (ShouldFinish)
                return string.Empty;

            string customSecret = null;
            ApiResponse<CustomSecretGetResponse> response = api.ExecuteCall(new CustomSecretGetCall());
            if (!response.IsError)
            {
                customSecret = response.Value.CustomSecret;
            }
            return customSecret;
        }

        private void HandlePreventSelectiveSync(List<SyncJob> jobs)
        {
            if (ShouldFinish || jobs == null)
                return;

            // Only jobs whose local path starts with the personal folder have their exclusions
            // cleared; the first failure throws and leaves the remaining jobs untouched.
            if (Settings.Policy.PreventSelectiveSync)
            {
                string homeFolderLocation = Settings.Folders.Personal;
                jobs.Where(x => x.LocalFolderPath.StartsWith(homeFolderLocation)).ToList().ForEach(RemoveAllExcludedFolders);
            }
        }

        private void HandleRemoteWipe(MeldaRixApi api, SyncJob job)
        {
            if (ShouldFinish)
                return;

            // The counter advances on every call that reaches here, even without a job. Only the
            // first job from GetAllJobs is checked.
            if (ShouldCheckRemoteWipe() && job != null)
            {
                var apiRestHelper = new RestV3Helper(job, _sfApiProvider, this, _syncEngineService, _eventService,
                                                     new JalvaRa.API.ApiUsage { Reason = JalvaRa.API.SyncReason.SyncUserCapabilitiesManager }, false);
                if (apiRestHelper.IsRemoteWipePending())
                    apiRestHelper.HandleRemoteWipe();
            }
        }

        private void CheckForDowngradedToClient(MeldaRixApi api, List<SyncJob> jobs)
        {
            if (ShouldFinish)
                return;

            ApiResponse<UserGetCurrentResponse> response = api.ExecuteCall(new UserGetCurrentCall());

            if (!response.IsError)
            {
                // Only a user of type Client who still has jobs gets the downgrade event and an
                // engine pause. This runs on every fetch.
                if (response.Value.Type == UserType.Client && jobs != null && jobs.Count > 0)
                    HandleDowngradedToClient(jobs);
            }
        }

        private void GetRemoteChangePollInterval(SyncUserCapabilities syncUserCapabilities, MeldaRixApi api)
        {
            if (ShouldFinish)
                return;

            ApiResponse<EnsConfigurationResponse> response = api.ExecuteCall(new GetEnsConfigurationCall());

            // On error the interval keeps its current value, which is TimeSpan.Zero for a snapshot
            // just created, and that value is still written to Settings when Fetched is true.
            if (!response.IsError)
            {
                syncUserCapabilities.RemoteChangePollInterval = response.Value.RemoteChangePollInterval;
            }
        }

        private void RemoveAllExcludedFolders(SyncJob job)
        {
            JalvaRa.SyncEngine.SfResult sfResult;
            // The job id is cast to int for the engine call; any result other than Ok becomes a
            // SyncEngineException carrying that result code.
            if ((sfResult = _syncEngineService.RemoveAllExcludedFolderForJob((int)job.Id)) != JalvaRa.SyncEngine.SfResult.Ok)
                throw new MeldaRix.ExternGarsaVan.SyncEngineException((uint)sfResult);
        }

        private void HandleDowngradedToClient(List<SyncJob> jobs)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Guards against a list whose first element is null; the caller already ensures the
            // list is not empty.
            if (jobs.FirstOrDefault() == null) 
                return;
            
            _eventService.Publish(new MeldaRixUserDowngradedToClientEvent());
            // Pauses the engine internally; this manager's own pause flag stays as it was.
            _syncEngineService.InternalPause();

            trace.Exit();
        }

        private void HandleSyncEnabledAgain()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            _eventService.Publish(new SyncEnabledForMeldaRixAccountEvent());
            // Counterpart of the downgrade path: publishes the event and calls InternalUnpause on
            // the engine.
            _syncEngineService.InternalUnpause();
            trace.Exit();
        }

        private void WriteSyncUserCapabilitiesToHkcuRegistryOrMacDefaults()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            var syncUserCapabilities = GetUserCapabilites();
            if (syncUserCapabilities == null)
                return;

            // We write the capabilities only if it fetched properly.
            // If the fetch is incomplete, the values are not overwritten by default values
            if (syncUserCapabilities.Fetched)
            {
                try
                {
                    // Because Fetched rests on EnableAutoUpdate alone, a response carrying only
                    // that value also writes the defaults (false, zero) for the other fields.
                    Settings.SyncCapabilities.EnableAutoUpdate = syncUserCapabilities.EnableAutoUpdate;
                    Settings.SyncCapabilities.EnableSync = syncUserCapabilities.EnableSync;
                    Settings.SyncCapabilities.EnableFileLocking = syncUserCapabilities.EnableFileLocking;
                    Settings.SyncCapabilities.RequireLoginOnDownload = syncUserCapabilities.RequireLoginOnDownload;
                    Settings.SyncCapabilities.RemoteChangePollInterval = syncUserCapabilities.RemoteChangePollInterval;

                    // On Mono the Mac value is stored under the same CanaryMaxVersion setting.
                    if (!SFSUtils.IsMono)
                        Settings.SyncCapabilities.CanaryMaxVersion = syncUserCapabilities.CanaryMaxVersion;
                    else
                        Settings.SyncCapabilities.CanaryMaxVersion = syncUserCapabilities.MacCanaryMaxVersion;
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
            trace.Exit();
        }

        internal bool GetEnableSync()
        {
            SyncUserCapabilities syncUserCapabilities = GetUserCapabilites();
            // Before any successful fetch, and during each fetch until Fetched turns true, the
            // persisted setting gives the answer.
            if (syncUserCapabilities != null && syncUserCapabilities.Fetched)
                return syncUserCapabilities.EnableSync;
            else
                return Settings.SyncCapabilities.EnableSync;
        }

        internal bool? GetEnableFileLocking()
        {
            SyncUserCapabilities syncUserCapabilities = GetUserCapabilites();
            // Never null: a missing or unfetched snapshot yields true, and a fetched one yields
            // its EnableFileLocking. So right after CreateSyncUserCapabilities this returns true,
            // even if the server will say false.
            return syncUserCapabilities == null || (!syncUserCapabilities.Fetched || syncUserCapabilities.EnableFileLocking);
        }

        private SyncUserCapabilities GetUserCapabilites()
        {
            SyncUserCapabilities syncUserCapabilities;
            // The lock guards only the reference swap; the fields of the returned object are read
            // and written without it.
            lock (_capabilitesLock)
            {
                syncUserCapabilities = _syncUserCapabilities;
            }
            return syncUserCapabilities;
        }

        private void SetUserCapabilites(SyncUserCapabilities syncUserCapabilities)
        {
            lock (_capabilitesLock)
            {
                _syncUserCapabilities = syncUserCapabilities;
            }
        }

        private void SetPaused(bool value)
        {
            lock (_pausedLock)
            {
                _paused = value;
            }
        }

        private bool IsPaused()
        {
            bool paused;

            lock (_pausedLock)
            {
                paused = _paused;
            }
            return paused;
        }

        /// <summary>
        /// IDisposable dispose
        /// </summary>
        public void Dispose()
        {
            // Sets the flag before signalling, so the woken loop leaves its while; a second call
            // does nothing.
            if (!_disposed)
            {
                _disposed = true;
                _signal.Set();
            }
        }
    }
}
