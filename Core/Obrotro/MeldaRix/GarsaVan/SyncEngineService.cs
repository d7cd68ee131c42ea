/*
 * Runs the sync engine service, which owns a set of sync jobs, each tied to one local folder. It
 * drives those jobs through a job scheduler that is fed from three sources: push events from the
 * ENS client wrapper, one real-time file monitor per job, and a periodic cloud check loop. Start
 * must run before most other members, because it creates the ENS client wrapper, subscribes the
 * event handlers, restores saved jobs and starts the prime database flush timer; Stop runs
 * StopOnce a single time. The job collection and the monitor dictionary are shared state guarded
 * by _lock, and most readers work on a snapshot copied under that lock. The public file operations
 * map a local path to a job, find the item's record in that job's prime storage, call the remote
 * API through an API helper, and report the outcome as an SfResult instead of throwing.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    using Obrotro.Sync.Service.Authentication;
    using Obrotro.MeldaRix.ApiV3;
    using Obrotro.MeldaRix.Services;
    using Obrotro.MeldaRix.GarsaVan.Analytics;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.Database;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.Status;
    using Obrotro.MeldaRix.GarsaVan.Events.Services;
    using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
    using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
    using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
    using Obrotro.MeldaRix.GarsaVan.FileTransfer;
    using Obrotro.MeldaRix.GarsaVan.ENS;
    using Obrotro.MeldaRix.GarsaVan.Migration;
    using Obrotro.MeldaRix.GarsaVan.OS;
    using Obrotro.MeldaRix.GarsaVan.Overlays;
    using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
    using Obrotro.MeldaRix.GarsaVan.Properties;
    using Obrotro.MeldaRix.GarsaVan.Scheduler;
    using Obrotro.MeldaRix.GarsaVan.Status;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;
    using Obrotro.MeldaRix.GarsaVan.UINotifications;
    using Obrotro.MeldaRix.GarsaVan.Utils;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    using JalvaRa.API;
    using JalvaRa.Diagnostics;
    using JalvaRa.FileSystem;
    using JalvaRa.Network;
    using JalvaRa.SyncEngine;
    using JalvaRa.SyncEngine.Dashboard;
    using JalvaRa.Utils;

    using SyncCommon.Events.Models.Actions;
    using SyncCommon.Events.Models.State.Authentication;
    using SyncCommon.Network;
    using SyncCommon.Settings;
    using SyncCommon.SyncEngine.ENS;

    using global::MeldaRix.Api.Client.Models;
    using global::MeldaRix.Ens.Client;
    using EnsEvent = global::MeldaRix.Ens.Client.EnsEvent;
    using File = System.IO.File;

    using UINotifications;
    using static Obrotro.MeldaRix.Sync.Authentication.Extensions;

    public class SyncEngineService
    {
        #region Instance Variables

        /// <summary>
        /// The job pause controller
        /// </summary>
        private readonly PauseController _jobPauseController = new PauseController();

        /// <summary>
        /// The job scheduler
        /// </summary>
        private readonly SyncJobScheduler _jobScheduler;

        /// <summary>
        /// true if disposed
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The same instance is shared with the transfer queue, the sync algorithm factory and
        /// every API helper built in GetApiHelper. It is disposed in StopOnce.
        /// </summary>
        private SyncUserCapabilitiesManager _userCapabilitiesManager;

        /// <summary>
        /// Read only by GetFolderUrl, to get the auth id that goes into the login URL request.
        /// </summary>
        private ISyncAuthenticationService _authService;
        private readonly ISyncEventService _eventService;
        /// <summary>
        /// Attached to NetworkAvailability_Changed in Start, then detached and disposed first thing
        /// in StopOnce. Its NetworkAvailable flag also gates the pause at startup and the token
        /// failure handling.
        /// </summary>
        private readonly IAvailabilityMonitor _networkMonitor;
        private IMeldaRixClientProvider _sfClientProvider;
        private IMeldaRixApiProvider _sfApiProvider;
        /// <summary>
        /// Static, so every instance of the service shares it. It holds one
        /// OutlookPluginAccountSettings entry under _outlookPluginInfoCacheKey. CreateSendShare
        /// reads it including expired entries, so a stale value can still supply the expiration
        /// when a fresh API fetch fails.
        /// </summary>
        private static ApiResultCache<OutlookPluginAccountSettings> apiCache = new ApiResultCache<OutlookPluginAccountSettings>();

        /// <summary>
        /// The ens event detector
        /// </summary>
        private readonly SelfInducedEventDetector _ensEventDetector;
        
        /// <summary>
        /// Shared with the transfer queue and the sync algorithm factory, so both report into the
        /// same progress tracker.
        /// </summary>
        private FileProgressAll _fileProgress;

        /// <summary>
        /// The job status
        /// </summary>
        private SfResult _jobStatus;

        /// <summary>
        /// The local filesystem monitors
        /// </summary>
        private readonly Dictionary<SyncJob, RealTimeFileMonitor> _localFilesystemMonitors = new Dictionary<SyncJob, RealTimeFileMonitor>();

        /// <summary>
        /// The lock
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// The sync status lock
        /// </summary>
        private readonly object _lockSyncStatus = new object();

        /// <summary>
        /// The stop lock
        /// </summary>
        private readonly object _stopLock = new object();

        /// <summary>
        /// The prime DB flush cancellation source
        /// </summary>
        private CancellationTokenSource _primeDbFlushCancellationSource;

        /// <summary>
        /// The prime database flush
        /// </summary>
        private readonly System.Timers.Timer _primeDbFlushTimer;

        /// <summary>
        /// The survey provider
        /// </summary>
        private ISurveyProvider _surveyProvider;

        /// <summary>
        /// The sync configuration
        /// </summary>
        private readonly Lazy<SyncConfig> _syncConfig;

        /// <summary>
        /// The transfer queue
        /// </summary>
        private TransferQueue _transferQueue;

        /// <summary>
        /// The ens client monitor
        /// </summary>
        private EnsClientWrapper _ensClientWrapper;

        /// <summary>
        /// Static record of which remote wipe stage failed last. When it holds
        /// WipeNotifyServerFailed, the next retry skips deleting folders and only resends the
        /// wipe-done report. It starts at WipeFolderCleanPartial, so the first attempt deletes
        /// folders.
        /// </summary>
        private static WipeStatus _wipeStatus = WipeStatus.WipeFolderCleanPartial;

        /// <summary>
        /// Used only to build the worker factory that the job scheduler runs sync jobs with.
        /// </summary>
        SyncAlgorithmFactory _syncAlgorithmFactory;
        /// <summary>
        /// The sync job collection
        /// </summary>
        private ISyncJobCollection _jobs;

        /// <summary>
        /// Volatile because the power mode handler writes it and the network availability handler
        /// reads it on other threads. While it is true, losing the network neither publishes an
        /// unavailable event nor pauses sync.
        /// </summary>
        private volatile bool _systemSuspending;

        private SyncAnalyticsService _analyticsService;

        /// <summary>
        /// Built over the folder link collection. It is used for overlay state, for the file
        /// monitors and for moving folders to the recycle bin.
        /// </summary>
        private IShell _shell;

        /// <summary>
        /// Holds the recent files, error files and check-out (CICO) state. GetDashboardDataModel
        /// returns that data only once IsDashboardDataReady is true.
        /// </summary>
        private DashboardDataModelService _dashboardDataModelService;

        /// <summary>
        /// Created for the current OS in the constructor. Its PowerModeChanged event feeds
        /// _systemSuspending.
        /// </summary>
        private IPowerModeEvent _powerModeEvent;

        /// <summary>
        /// The single key under which apiCache stores the account settings, so the cache never
        /// holds more than one entry for this purpose.
        /// </summary>
        private readonly static string _outlookPluginInfoCacheKey = "OutLookPluginInformation";

        /// <summary>
        /// Answers the per-folder versioning question for context menu queries in
        /// GetFolderSupportsVersions and GetSyncItemForPath.
        /// </summary>
        private FolderVersioningEnabledCache _folderVersioningEnabledCache;

        /// <summary>
        /// A map from oldLink based path to link based path in multi-zone mode
        /// </summary>
        private IFolderLinkCollection  _folderLinks = FolderLinkCollectionFactory.Create(); 

        /// <summary>
        /// Built over the same folder link collection as the shell. Each new RealTimeFileMonitor
        /// gets this factory.
        /// </summary>
        private SyncFolderMonitorFactory _folderMonitorFactory;

        /// <summary>
        /// The set of paths known to be under construction by this service.
        /// E.g. if we are syncing a change downloaded from the server,
        /// we don't want to report this change back to the server.
        /// </summary>
        private readonly UnderConstructionCollection _underConstruction;

        /// <summary>
        /// Backing field for CurrentSyncStatus. Only HandleSystemStatusChange assigns it after
        /// construction.
        /// </summary>
        private SystemStatus _currentSyncStatus;

        /// <summary>
        /// Created lazily by HandleAccountMaintenance and disposed, then set to null, by
        /// RecoverFromAccountMaintanence once the status leaves maintenance. Its interval doubles
        /// on each tick that still finds the account in maintenance.
        /// </summary>
        private System.Timers.Timer _recoverFromErrorTimer;

        /// <summary>
        /// First retry interval in minutes. Doubling gives intervals of 5, 10, 20 and 40 minutes,
        /// after which the cap of 60 applies.
        /// </summary>
        private int _recoverFromErrorMinIntervalInMinutes = 5;

        /// <summary>
        /// Upper bound for the doubled interval. Once the interval reaches 60 minutes, every later
        /// tick keeps it at 60.
        /// </summary>
        private int _recoverFromErrorMaxIntervalInMinutes = 60;

        /// <summary>
        /// Guards creating, resizing and disposing _recoverFromErrorTimer, since timer ticks run on
        /// pool threads.
        /// </summary>
        private readonly object _recoverFromErrorTimerLock = new object();

        /// <summary>
        /// The current sync system status
        /// </summary>
        public SystemStatus CurrentSyncStatus
        {
            get { return _currentSyncStatus; }
            private set { _currentSyncStatus = value; }
        }
        #endregion Instance Variables

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncEngineService"/> class.
        /// </summary>
        public SyncEngineService(AvailabilityMonitor networkMonitor, ISyncAuthenticationService authService, IMeldaRixClientProvider sfClientProvider, IMeldaRixApiProvider sfApiProvider, ISyncEventService eventService, SelfInducedEventDetector ensEventDetector)
        {
            // A placeholder until a job is added or restored. Its Initialized flag is what tells
            // AddNewJob and AddRestoredJob to swap in a real collection.
            this._jobs = new UninitalizedSyncJobCollection();
            // One shared set is passed to the transfer queue, the algorithm factory and every file
            // monitor. This lets paths that the service itself is writing be told apart from
            // changes made by the user.
            _underConstruction = new UnderConstructionCollection();
            _folderMonitorFactory = new SyncFolderMonitorFactory(_folderLinks);

            this._eventService = eventService;
            // Deferred, so the config database is opened only when a job is first loaded, saved or
            // removed. A failure there becomes a null Value instead of an exception.
            this._syncConfig = new Lazy<SyncConfig>(this.CreateSyncConfig);
            _authService = authService;
            _ensEventDetector = ensEventDetector;
            this._sfClientProvider = sfClientProvider;
            
            _sfApiProvider = sfApiProvider;
            _folderVersioningEnabledCache = new FolderVersioningEnabledCache(sfApiProvider);

            // The status reads as initializing until the first SyncSystemStatusChangeEvent arrives
            // through HandleSystemStatusChange.
            this.CurrentSyncStatus = new DashboardDataInitializing();
            _dashboardDataModelService = DashboardDataModelService.Create(eventService);
            _userCapabilitiesManager = new SyncUserCapabilitiesManager(sfApiProvider, this, eventService);
            _fileProgress = new FileProgressAll(eventService, this);
            _shell = ShellFactory.CreateShell(_folderLinks);
            // Chooses the survey provider once for the service's lifetime. Changing the setting
            // later has no effect until a new service is built.
            if (AppSettings.MeldaRix.EnableNPSSurvey)
            {
                this._surveyProvider = new SurveyProviderWrapper(_sfClientProvider, _eventService);
            }
            else
            {
                this._surveyProvider = new DisabledSurveyProvider();
            }
            
            // The policy override wins whenever it is non-null (the ?? operator). The queue must
            // exist before the algorithm factory, which takes it as an argument.
            _transferQueue = new TransferQueue(Settings.Policy.MaxConcurrentTransfersOverride ?? AppSettings.Options.MaxConcurrentTransfers, eventService, sfApiProvider, _userCapabilitiesManager, this, _fileProgress, _underConstruction);
            _syncAlgorithmFactory = new SyncAlgorithmFactory(sfApiProvider, _userCapabilitiesManager, this, this._eventService, this._transferQueue, _dashboardDataModelService, this._folderVersioningEnabledCache, _fileProgress, _shell, _underConstruction);            
            // The worker count follows the same rule: policy override first, app option second.
            // Workers are built by the factory from the algorithm factory above.
            _jobScheduler = new SyncJobScheduler(new SyncJobWorkerFactory(_syncAlgorithmFactory), Settings.Policy.MaxSyncWorkers ?? AppSettings.Options.MaxSyncJobWorkers);
            HttpWebRequestFactory.SetUserAgentVersionString("03241060");
            this._networkMonitor = networkMonitor;
            // Starts disabled, with AutoReset off, so each Elapsed event runs FlushPrimeDb exactly
            // once. Start enables it, and FlushPrimeDb starts it again when it finishes.
            this._primeDbFlushTimer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = false, Enabled = false };
            // Runs on a timer pool thread, so FlushPrimeDb can run at the same time as public
            // calls and takes its job list from a locked snapshot.
            this._primeDbFlushTimer.Elapsed += (s, a) => this.FlushPrimeDb();
            
            this._powerModeEvent = PowerModeEventFactory.CreateForOS();
            // The handler only records the suspend state and may pause sync. It is subscribed
            // here, before Start, so power changes are seen from construction on.
            this._powerModeEvent.PowerModeChanged += this._powerModeEvent_PowerModeChanged;
            this._analyticsService = new SyncAnalyticsService(eventService);
            
        }
        #endregion Constructor

#region Trying to add some resilient cloud checking
        /// <summary>
        /// Runs forever.
        ///
        /// So theoretically the timer should disappear
        /// but since this is already a timer, might as
        /// well let GarsaVan not be dependent on Files not
        /// being suspended
        /// </summary>
        /// <returns></returns>
        private async Task ScheduleCloudCheckLoop()
        {
            // The disposed flag is tested only after each delay, so one more round of failsafe
            // scheduling can run after StopOnce sets it.
            while (!this._disposed)
            {
                // The delay comes from CloudCheckInterval on each pass, so a changed poll setting
                // takes effect on the next round.
                await Task.Delay(this.CloudCheckInterval());
                
                // A snapshot copy, so jobs added or removed while scheduling do not disturb the
                // loop.
                foreach(var job in this.GetJobsSnapshot())
                {
                    // Every job gets a failsafe remote check whether or not any ENS event arrived,
                    // which covers events that were missed.
                    this._jobScheduler.ScheduleFailsafeTimerSync(job);
                }
            }
        }

        /// <summary>
        /// Clamps the configured remote poll interval to the range of one minute to one hour. For
        /// example, 30 seconds becomes 1 minute, 2 hours becomes 1 hour, and 10 minutes passes
        /// through unchanged.
        /// </summary>
        private TimeSpan CloudCheckInterval()
        {
            var minInterval = TimeSpan.FromMinutes(1);
            var maxInterval = TimeSpan.FromHours(1);
            var interval = Settings.SyncCapabilities.RemoteChangePollInterval;
            
            if(minInterval > interval)
            {
                return minInterval;
            }
            
            if(maxInterval < interval)
            {
                return maxInterval;
            }
            
            return interval;
        }

#endregion
        /// <summary>
        /// Handles ENS events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="ensEvent">The ens event.</param>
        private async void EnsClientWrapper_EventReceived(object sender, EnsEvent ensEvent)
        {
            // Detailed-level trace. It is exited in the finally block on every path, including
            // after the async delay.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);

            // The handler is async void, so any exception that escaped would have no caller to
            // receive it; everything is caught and traced here instead.
            try
            {
                trace.Log(string.Format("Received ENS event: {0} {1}", ensEvent.EventType, ensEvent.Path));

                
                // Create a Dictionary between the folder ids mapping to jobs
                var folderIdtoJobsMap = new Dictionary<string, List<SyncJob>>(StringComparer.OrdinalIgnoreCase);
                
                // Builds a case-insensitive map from folder id to jobs, since several jobs can
                // share one folder id. The map is built from a snapshot, so no lock is held during
                // the rest of the handler.
                foreach (var job in this.GetJobsSnapshot())
                {
                    List<SyncJob> jobs;
                    if (!folderIdtoJobsMap.TryGetValue(job.FolderId, out jobs))
                    {
                        jobs = new List<SyncJob>();
                        folderIdtoJobsMap.Add(job.FolderId, jobs);
                    }

                    jobs.Add(job);
                }

                var jobsToSchedule = new List<SyncJob>();

                // Split the path into different folderIds
                // Look up the folder id mapping in prime tables
                string[] folderIds = ensEvent.Path.Split(new [] { '/' });

                // Each segment of the event path is looked up, so an event for a nested item
                // triggers every job whose root folder id appears anywhere in the path. For a path
                // "a/b/c" with a job rooted at "b", that job is scheduled.
                foreach (string folderId in folderIds)
                {
                    List<SyncJob> tempJobs;

                    if (folderIdtoJobsMap.TryGetValue(folderId, out tempJobs) == true)
                    {
                        jobsToSchedule.AddRange(tempJobs);
                    }
                }

                // Stays empty when the instance does not parse. In that case it only appears,
                // empty, in the log lines.
                string itemIdFromInstance = "";
                // Parse the instance
                string[] instances = ensEvent.Instance.Split("()".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // The instance is split on both parentheses with empty pieces removed, and only
                // exactly two pieces yield an item id. "x(y)" gives ["x","y"] and y is looked up.
                // A job found both by a path segment and by this id is added to the list twice.
                if (instances.Length == 2)
                {
                    // Get the item id to figure out the right job to trigger
                    itemIdFromInstance = instances[1];

                    List<SyncJob> tempJobs;

                    if (folderIdtoJobsMap.TryGetValue(itemIdFromInstance, out tempJobs) == true)
                    {
                        jobsToSchedule.AddRange(tempJobs);
                    }
                }

                // Wait for few seconds before triggering the events
                await Task.Delay(TimeSpan.FromSeconds(1.0));
                
                // Logged after the one-second wait, so the time between receiving and processing
                // an event is visible in the trace.
                trace.Log(string.Format("Processing ENS event: {0} for {1}", ensEvent.EventType, itemIdFromInstance));

                // The scheduler receives the event itself and decides what sync work each job
                // needs.
                foreach (var job in jobsToSchedule)
                {
                    this._jobScheduler.OnEnsEvent(job, ensEvent);
                    
                    trace.Log(string.Format("Scheduled {0}", job));
                }

                // An event that matches no job is only logged; nothing is scheduled.
                if (jobsToSchedule.Count == 0)
                {
                    trace.Log(string.Format("No jobs found associated with ENS event {0} for {1}", ensEvent.EventType, itemIdFromInstance));
                }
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

        /// <summary>
        /// Handles local file system events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="change">The change.</param>
        private async void LocalFilesystemMonitor_EventReceived(object sender, SyncFolderChange change)
        {
            // Both values are resolved under the lock and then used outside it, so the scheduler
            // call never runs while _lock is held.
            SyncJob job;
            RealTimeFileMonitor monitor;

            // Returns silently when the path belongs to no job, or when the job's monitor has
            // already been removed by EndSyncJobMonitoring.
            lock (this._lock)
            {
                if (!this._jobs.TryGetByPath(change.FilePath, out job))
                {
                    return;
                }

                if (!this._localFilesystemMonitors.TryGetValue(job, out monitor))
                {
                    return;
                }
            }

            // The 200 ms wait lets a burst of changes pile up in the monitor's queue, so one
            // dequeue hands over many changes. Because the handler is async void, the wait does
            // not block the monitor.
            await Task.Delay(TimeSpan.FromMilliseconds(200.0));

            // Drains everything queued so far. A handler that fires later in the same burst may
            // therefore find the queue already empty.
            this._jobScheduler.OnFileMonitorEvent(job, monitor.ChangeQueueDequeueAll());
        }

        /// <summary>
        /// Handles error emitted by local file system monitor.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="monitorPath">The path that is not being tracked anymore.</param>
        private void LocalFilesystemMonitor_Error(object sender, string monitorPath)
        {
            SyncJob job;

            // A monitor error means that path is no longer watched, so the job that owns it is
            // looked up.
            lock (this._lock)
            {
                if (!this._jobs.TryGetByPath(monitorPath, out job))
                {
                    return;
                }
            }

            // A startup sync rescans the job, which picks up any local changes made while the
            // monitor was not tracking.
            this._jobScheduler.ScheduleStartupSync(new SyncJob[] { job });
        }

        /// <summary>
        /// Creates the sync configuration.
        /// </summary>
        private SyncConfig CreateSyncConfig()
        {
            // Called only through the Lazy initializer, at most once per service instance.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {            
                // The config is built with a null argument. Any exception from this constructor is
                // treated as a database failure.
                return new SyncConfig(null);
            }
            catch (Exception)
            {
                // Publishes a database preparation failure and returns null. Lazy stores that
                // null, so for the rest of the service's life config reads return no jobs and
                // saves are skipped.
                trace.Error("Database error: Failed to create SyncConfig Database");
                PublishEvent(new SyncDatabasePreparationFailedEvent());
                return null;
            }
        }
        
        /// <summary>
        /// Gets the sync job with the specified ID from the list of available jobs.
        /// </summary>
        /// <param name="id">An integer that specifies the ID of the job to find.</param>
        /// <param name="job">A SyncJob value that contains the job that was found.</param>
        /// <returns>SfResult.  If the job was found, then SF_RC_OK is returned, otherwise SF_RC_INVALID_ARG.</returns>
        public SfResult GetJobById(int id, out SyncJob job, bool bFromDirectAPI = false)
        {
            // Debug-level trace, since the protocol handler and internal handlers call this often.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

            SfResult result = SfResult.Ok;

            job = null;

            lock (_lock)
            {
                // SingleOrDefault throws if two jobs share an id. AddNewJob gives each new job the
                // current maximum id plus one, which keeps ids distinct.
                job = _jobs.SingleOrDefault(j => j.Id == id);

                if (job == null)
                {
                    result = SfResult.InvalidArg;
                }
            }

            // Direct API callers receive a new SyncJob built from the found one, instead of the
            // instance held in _jobs.
            if (bFromDirectAPI && job != null)
            {
                job = new SyncJob(job);
            }

            trace.Exit();

            return result;
        }

        /// <summary>
        /// Gets all of the folder that matches the folderId.
        /// </summary>
        /// <param name="folderId">An string that specifies the ID of the job to find.</param>
        /// <param name="job">A SyncJob value that contains the job that was found.</param>
        /// <returns>SfResult.  If the job was found, then SF_RC_OK is returned, otherwise SF_RC_INVALID_ARG.</returns>
        public SfResult GetJobsByFolderId(string folderId, out List<SyncJob> jobs)
        {
            // Unlike GetJobById, this returns every job rooted at the folder, because a folder id
            // can back more than one job.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

            jobs = null;
            
            lock (_lock)
            {
                // The folder id match ignores case, the same rule the ENS handler uses for its
                // folder id map.
                jobs = _jobs.Where(j => string.Equals(j.FolderId, folderId, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            trace.Exit();

            // An empty list, not null, is returned together with InvalidArg when no job matches.
            if (jobs.Count <= 0)
            {
                return SfResult.InvalidArg;
            }
            
            return SfResult.Ok;
        }

        /// <summary>
        /// Gets a list of all of the jobs.
        /// </summary>
        /// <param name="jobs">The jobs.</param>
        /// <param name="bFromDirectAPI">if set to <c>true</c> [b from direct API].</param>
        /// <returns></returns>
        public SfResult GetAllJobs(out List<SyncJob> jobs, bool bFromDirectAPI = false)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

            // A snapshot copy, so the caller can enumerate it without holding _lock.
            jobs = GetJobsSnapshot();

            // No jobs gives InvalidArg. FullSyncAllJobs overrides that result to Ok because having
            // nothing to sync is not an error there.
            SfResult result = jobs.Count == 0 ? SfResult.InvalidArg : SfResult.Ok;

            if (bFromDirectAPI)
            {                
                jobs = jobs.Select(job => new SyncJob(job)).ToList();
            }

            trace.Exit();

            return result;
        }

        /// <summary>
        /// Normalizes the path, lowercases it when the file system is case-insensitive, maps
        /// link-based paths only for protocol handler calls, then asks the job collection which job
        /// covers the path. Public wrappers such as GetFileState map the path themselves before
        /// calling this.
        /// </summary>
        public SfResult GetJobForPath(string localPath, out SyncJob job, bool bFromProtocolHandler = false, bool buildTree = true, bool bFromDirectAPI = false)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

            if (bFromProtocolHandler)
            {
                trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: GetJobForPath (Job) starting; path '{0}'", localPath);
            }

            SfResult result = SfResult.Ok;

            string normalizedPath = string.Empty;

            // The path is normalized to composed form before the case step, so lowercasing and
            // comparison work on the same character sequence.
            localPath = localPath.NormalizeStringToComposed();

            // Only lowercased when FileSystemCaseSensitive is false. For example, "C:\Sync\A.txt"
            // becomes "c:\sync\a.txt" before the lookup.
            normalizedPath = AppSettings.Options.FileSystemCaseSensitive ? localPath : localPath.ToLower();

            // Check if we have mapping to new path
            if (bFromProtocolHandler)
            {
                // Mapping here covers calls that arrive from the protocol handler directly. The
                // other public methods have already mapped the path before they call this.
                normalizedPath = _folderLinks.ToLinkBasedPath(normalizedPath);
            }

            job = null;

            lock (_lock)
            {
                // A path outside every job's folder leaves job null and gives InvalidArg.
                if (!_jobs.TryGetByPath(normalizedPath, out job))
                {
                    result = SfResult.InvalidArg;
                }
            }

            if (bFromProtocolHandler)
            {
                if (result != SfResult.Ok)
                {
                    trace.Error("<<<--- SYNCAPI: GetJobForPath (Job) failed; error {0}", result);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: GetJobForPath (Job) succeeded; Job Id {0}", job.Id);
                }
            }

            // As in GetJobById, direct API callers get a new SyncJob built from the found job.
            if (bFromDirectAPI && job != null)
            {
                job = new SyncJob(job);
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Returns the job marked as the root home folder if there is one, or else the first job
        /// the collection enumerates. InvalidArg is returned only when there are no jobs at all.
        /// </summary>
        public SfResult GetHomeOrFirstJob(out SyncJob job, bool bFromProtocolHandler = false, bool bFromDirectAPI = false)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

            if (bFromProtocolHandler)
            {
                trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: GetHomeOrFirstJob starting");
            }

            SfResult result = SfResult.Ok;

            job = null;
            SyncJob firstJob = null;
            lock (_lock)
            {
                // Enumerates the live collection under _lock. The first job is remembered as a
                // fallback in case no home folder turns up.
                foreach (SyncJob syncJob in _jobs)
                {
                    if (firstJob == null)
                    {
                        firstJob = syncJob;
                    }

                    // The home folder replaces the fallback and ends the search at once.
                    if (syncJob.IsRootHomeFolder)
                    {
                        firstJob = syncJob;
                        trace.Log(FunctionTraceLevel.Info, "Home folder found (id = {0})", firstJob.FolderId);
                        break;
                    }
                }
            }

            if (firstJob == null)
            {
                result = SfResult.InvalidArg;
            }
            else
            {
                job = firstJob;
            }

            if (bFromProtocolHandler)
            {
                if (result != SfResult.Ok)
                {
                    trace.Error("<<<--- SYNCAPI: GetHomeOrFirstJob failed; error {0}", result);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: GetHomeOrFirstJob succeeded; Job Id {0}", job.Id);
                }
            }

            if (bFromDirectAPI && job != null)
            {
                job = new SyncJob(job);
            }

            trace.Exit();    
            return result;
        }

        /// <summary>
        /// Get the file state (once user agent level icons are removed
        /// this method can be removed).
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="fileState"></param>
        /// <returns></returns>
        public SfResult GetFileState(string localPath, out SfFileState fileState)
        {
            // The mapping is done here, and GetJobForPath is called without the protocol handler
            // flag, so the path is mapped only once.
            localPath = this._folderLinks.ToLinkBasedPath(localPath);
            
            SyncJob job;
            // The same mapped path is used both to find the job and as the key into that job's
            // overlay states.
            SfResult result = this.GetJobForPath(localPath, out job);

            // Stays zero when no job is found or the path has no overlay. In the second case the
            // result is still Ok.
            fileState = 0;

            if (result == SfResult.Ok)
            {
                // The overlay is nullable. A missing entry leaves the zero state instead of a
                // default overlay.
                Overlay? overlay = job.Overlays.Get(localPath);
                if (overlay != null)
                {
                    fileState = ((Overlay)overlay).ToFileState();
                }
            }

            return result;
        }
        
        /// <summary>
        /// Answers whether versions apply to the item's folder. The answer defaults to true, so a
        /// missing job, a missing record or any exception leaves versioning enabled for the context
        /// menu.
        /// </summary>
        public SfResult GetFolderSupportsVersions(string localPath, out bool bFolderSupportsVersions, bool bFromProtocolHandler = false)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (bFromProtocolHandler)
            {
                trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: GetFolderSupportsVersions starting for file/folder '{0}'", localPath);
            }

            // Mapped before the job lookup; the lookup itself gets no protocol flag, so the path
            // is not mapped twice.
            localPath = this._folderLinks.ToLinkBasedPath(localPath);
            SyncJob job;
            SfResult result = GetJobForPath(localPath, out job);
            bFolderSupportsVersions = true;

            if (result == SfResult.Ok)
            {
                // GetAttributes throws for a path that does not exist. That exception lands in the
                // catch below, so the result stays Ok and the default of true stands.
                try
                {
                    // For a file, the parent directory replaces this value, so the versioning
                    // lookup is always made for a folder.
                    string localFolderPath = localPath;

                    // find out if the path is a folder
                    if ((File.GetAttributes(localPath) & FileAttributes.Directory) == 0)
                    {
                        //if not, then get the folder path of the file
                        localFolderPath = Path.GetDirectoryName(localPath);
                    }

                    string folderId = "";

                    // The job root needs no database lookup, because the job already carries its
                    // folder id.
                    if (localFolderPath.LocalPathsEqual(job.LocalFolderPath))
                    {
                        folderId = job.FolderId;
                    }
                    else
                    {
                        // Any other folder is looked up in the job's prime storage. A missing
                        // record gives a null id, which keeps the default.
                        folderId = job.PrimeStorage.Select<SFPrimeFolder>(localFolderPath)?.ID;
                    }

                    if (!string.IsNullOrEmpty(folderId))
                    {
                        // The cached, folder-level answer is the one the context menu uses.
                        bFolderSupportsVersions = _folderVersioningEnabledCache.GetForContextMenu(folderId);
                    }
                }
                catch (Exception ex)
                {
                    if (bFromProtocolHandler)
                    {
                        trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: GetFolderSupportsVersions leaving version support enabled after exception: " + ex);
                    }
                }
            }

            if (bFromProtocolHandler)
            {
                if (result != SfResult.Ok)
                {
                    trace.Error("<<<--- SYNCAPI: GetFolderSupportsVersions failed; error {0}", result);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: GetFolderSupportsVersions succeeded, version support = {0}", bFolderSupportsVersions);
                }
            }
            return result;
        }

        /// <summary>
        /// Get the wrapper objecty syncItem (does not change native apis).
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="syncItem"></param>
        /// <param name="fromProtocolHandler"></param>
        /// <returns></returns>
        internal SfResult GetSyncItemForPath(string localPath, out SyncItem syncItem, bool fromProtocolHandler = false)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (fromProtocolHandler)
            {
                trace.Log(FunctionTraceLevel.Detailed, $"--->>> SYNCAPI: GetSyncItemForPath starting for file/folder '{localPath}'");
            }

            // Always assigned a new item, so callers never see a null out value even when the
            // lookup fails.
            syncItem = new SyncItem();

            // Mapped once here; GetJobForPath is called without the protocol flag.
            localPath = this._folderLinks.ToLinkBasedPath(localPath);

            SyncJob job;
            SfResult result = GetJobForPath(localPath, out job);

            if (result == SfResult.Ok)
            {
                // Paused reflects the job's StopSyncing flag, not the shared pause controller.
                syncItem.Paused = job.StopSyncing;

                // The file state is filled in only when an overlay entry exists for the mapped
                // path.
                Overlay? overlay = job.Overlays.Get(localPath);
                if (overlay != null)
                {
                    syncItem.FileState = ((Overlay)overlay).ToFileState();
                }

                // Same folder resolution and versioning lookup as in GetFolderSupportsVersions,
                // but with the results written into the sync item.
                try
                {
                    string localFolderPath = localPath;

                    // find out if the path is a folder
                    if ((File.GetAttributes(localPath) & FileAttributes.Directory) == 0)
                    {
                        //if not, then get the folder path of the file
                        localFolderPath = Path.GetDirectoryName(localPath);
                    }

                    string folderId = "";

                    if (localFolderPath.LocalPathsEqual(job.LocalFolderPath))
                    {
                        folderId = job.FolderId;
                    }
                    else
                    {
                        folderId = job.PrimeStorage.Select<SFPrimeFolder>(localFolderPath)?.ID;
                    }

                    if (!string.IsNullOrEmpty(folderId))
                    {
                        syncItem.SupportVersion = _folderVersioningEnabledCache.GetForContextMenu(folderId);
                    }
                }
                catch (Exception ex)
                {
                   // Unlike GetFolderSupportsVersions, an exception here turns the result into
                   // GetFolderSupportsVersionsFail. Paused and FileState are already filled in by
                   // then, so the caller still receives them.
                   result = SfResult.GetFolderSupportsVersionsFail;
                    if (fromProtocolHandler)
                    {
                        trace.Log(FunctionTraceLevel.Detailed, $"--->>> SYNCAPI: GetSyncItemForPath leaving version support enabled after exception: {ex}");
                    }
                }
            }

            if (fromProtocolHandler)
            {
                if (result != SfResult.Ok)
                {
                    trace.Error($"<<<--- SYNCAPI: GetSyncItemForPath failed; error {result}");
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: GetSyncItemForPath succeeded");
                }
            }
            return result;
        }

        public SfResult GetCicoState(string localPath, out SFCheckedOutState cicoState, bool bFromProtocolHandler = false)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Stays CICO_NONE when the dashboard has no check-out entry for the path.
            cicoState = SFCheckedOutState.CICO_NONE;

            try
            {
                DataModel dashboardData;
                // When the dashboard data is not ready, its result (ComponentNotAvailable) is
                // returned. GetDashboardDataModel has already published an unconfigured or
                // initializing event by then.
                SfResult dashboardResult = GetDashboardDataModel(out dashboardData);

                if (dashboardResult != SfResult.Ok)
                {
                    trace.Error("Unable to retrieve dashboard data");
                    return dashboardResult;
                }

                // The path is mapped only after the dashboard check, so an unready dashboard
                // returns before any mapping is done.
                localPath = this._folderLinks.ToLinkBasedPath(localPath);

                // Check-out state comes from the local dashboard data, not from the server.
                CheckedOutFile checkOutState = dashboardData.CICO.GetCheckOutState(localPath);
                if (checkOutState != null)
                {
                    // Distinguishes a check-out by this user from one by another user, using the
                    // CheckedOutBySelf flag.
                    cicoState = checkOutState.CheckedOutBySelf ? SFCheckedOutState.CICO_USER : SFCheckedOutState.CICO_OTHERUSER;
                }

                trace.Log("CICO state: {0}", cicoState);

                return SfResult.Ok;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Builds a new REST v3 helper for each call, bound to the job and to the shared
        /// capabilities manager. Every IPC caller in this class passes true for
        /// skipErrorRetryHandlers; AddGpoJobs passes false.
        /// </summary>
        private APIHelper GetApiHelper(SyncJob job, ApiUsage apiUsage, bool skipErrorRetryHandlers)
        {
            return new RestV3Helper(job, this._sfApiProvider, this._userCapabilitiesManager, this, this._eventService, apiUsage, skipErrorRetryHandlers);
        }

        /// <summary>
        /// Gets the lock owner for file.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="bFromProtocolHandler">if set to <c>true</c> [b from protocol handler].</param>
        /// <returns></returns>
        public SfResult GetFileLockOwnerUserName(string localPath, out string userName, bool bFromProtocolHandler = false)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Declared outside the try so the finally block can log the final value for protocol
            // handler calls.
            SfResult result = SfResult.Ok;

            // The inner steps set a specific result code and then throw an empty Exception to jump
            // to the catch blocks. Each catch assigns a generic code only while result is still
            // Ok, so the first specific code set is the one returned.
            try
            {
                if (bFromProtocolHandler)
                {
                    trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: GetFileLockOwnerUserName starting for file '{0}'", localPath);
                }

                localPath = this._folderLinks.ToLinkBasedPath(localPath);

                // Assigned after mapping. Every later exit, including the early return when no job
                // is found, returns an empty name.
                userName = string.Empty;

                SyncJob job = null;
                var sUserID = string.Empty;
                var sUserName = string.Empty;

                // No job for the path returns at once. The finally block still logs the outcome
                // and exits the trace.
                result = GetJobForPath(localPath, out job);
                
                if (result != SfResult.Ok)
                {
                    trace.Error("GetJobForPath failed (no sync job found for the file)");
                    return result;
                }

                // The job's prime storage is the local database that maps local paths to remote
                // item ids.
                var db = job.PrimeStorage;

                try
                {
                    var folderPath = Path.GetDirectoryName(localPath);

                    var filename = Path.GetFileName(localPath);

                    try
                    {
                        // The lookup key is the full mapped path. A missing record means the file
                        // has never synced, so there is no remote id to ask about.
                        SFPrimeFile fileRecord = db.Select<SFPrimeFile>(localPath);

                        if (fileRecord == null)
                        {
                            trace.Error("No Prime DB record found for file '{0}'", filename);
                            result = SfResult.OperationFailed;
                            throw new Exception();
                        }

                        // An IPC helper that skips the error retry handlers. Its Success flag is
                        // checked here, before any API call is made.
                        var helper = GetApiHelper(job, ApiUsage.IPC, true);

                        if (!helper.Success)
                        {
                            trace.Error("APIHelper failed with result '{0}', errorCode '{1}', errorMessage '{2}'", helper.Result, helper.ErrorCode, helper.ErrorMessage);
                            result = helper.Result;
                            throw new Exception();
                        }

                        // Invoke runs the lambda through the helper. Both API calls happen inside
                        // it, and they set the captured owner id and name.
                        helper.Invoke(() =>
                                        {
                                            trace.Log("Getting FileLock owner ID for file '{0}'", localPath);
                                            // An empty owner id means the file is not checked out.
                                            // The name then stays empty and the result stays Ok.
                                            sUserID = helper.API.CheckoutOwnerID(fileRecord.ID);

                                            if (string.IsNullOrEmpty(sUserID))
                                            {
                                                trace.Error("File is NOT checked out: '{0}'", localPath);
                                                sUserName = string.Empty;
                                                return;
                                            }

                                            trace.Log("Getting user name for user ID '{0}'", sUserID);
                                            // A second API call resolves the owner id to a user
                                            // name.
                                            sUserName = helper.API.GetUserNameByID(sUserID);
                                        });
                    }
                    catch (Exception e)
                    {
                        // Rethrown so the outer catch sees it. Because result is already non-Ok by
                        // then, the outer catch leaves it unchanged.
                        if (result == SfResult.Ok)
                        {
                            trace.Error("Failed to open Prime DB for folder '{0}'", folderPath);
                            trace.Except(e);
                            result = SfResult.OperationFailed;
                        }

                        throw;
                    }
                }
                catch (Exception e)
                {
                    // Reached only by exceptions that no inner step gave a code for. Those become
                    // GetOwnerFail.
                    if (result == SfResult.Ok)
                    {
                        trace.Error("Unhandled exception");
                        trace.Except(e);
                        result = SfResult.GetOwnerFail;
                    }
                }

                // Empty unless the API calls inside Invoke ran and found an owner.
                userName = sUserName;

                return result;
            }
            finally
            {
                if (bFromProtocolHandler)
                {
                    if (result != SfResult.Ok)
                    {
                        trace.Error("<<<--- SYNCAPI: GetFileLockOwnerUserName failed; error {0}", result);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: GetFileLockOwnerUserName succeeded");
                    }
                }
                trace.Exit();
            }
        }

        /// <summary>
        /// Checks the out file.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="bFromProtocolHandler">if set to <c>true</c> [b from protocol handler].</param>
        /// <returns></returns>
        public SfResult CheckOutFile(string localPath, bool bFromProtocolHandler = false)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Same result-tracking pattern as GetFileLockOwnerUserName: the first specific code
            // wins, and the generic codes apply only while result is still Ok.
            SfResult result = SfResult.Ok;

            try
            {
                if (bFromProtocolHandler)
                {
                    trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: CheckOutFile starting for file '{0}'", localPath);
                }

                localPath = this._folderLinks.ToLinkBasedPath(localPath);

                SyncJob job = null;               
                
                // A path that no job covers returns InvalidArg through the finally block, without
                // any API call.
                result = GetJobForPath(localPath, out job);

                if (result != SfResult.Ok)
                {
                    trace.Error("GetJobForPath failed (no sync job found for the file)");
                    return result;
                }

                var db = job.PrimeStorage;

                try
                {
                    var folderPath = Path.GetDirectoryName(localPath);
                    
                    var filename = Path.GetFileName(localPath);

                    try
                    {
                        // The file must already have a prime record, because check-out needs its
                        // remote id.
                        SFPrimeFile fileRecord = db.Select<SFPrimeFile>(localPath);

                        if (fileRecord == null)
                        {
                            trace.Error("No Prime DB record found for file '{0}'", filename);
                            result = SfResult.OperationFailed;
                            throw new Exception();
                        }

                        // The helper's Success flag is read after Invoke, so it reflects the
                        // result of the check-out call.
                        var helper = GetApiHelper(job, ApiUsage.IPC, true);

                        {
                            // Filled in by the API. A null expiration becomes DateTime.MinValue in
                            // the dashboard entry.
                            DateTime? coExpirationDateUtc=null;
                            var lockId = string.Empty;
                            // The lock id returned here is kept in the dashboard entry so that
                            // CheckInFile can pass it back to the server.
                            helper.Invoke(() =>
                                        {
                                            trace.Log("Checking out file '{0}'", localPath);
                                            helper.API.CheckOutFile(fileRecord.ID, out coExpirationDateUtc, out lockId);
                                        });

                            // A failed API call carries the helper's result out as the method's
                            // result. The exception only routes control to the catch blocks.
                            if (!helper.Success)
                            {
                                var error = $"APIHelper failed with result '{helper.Result}', errorCode '{helper.ErrorCode}', errorMessage '{helper.ErrorMessage}'";
                                trace.Error(error);
                                result = helper.Result;
                                throw new Exception(error);
                            }

                            try
                            {
                                // The overlay is set before the dashboard entry, so the shell
                                // shows the checked-out state even when the dashboard is not
                                // ready.
                                job.Overlays.Set(localPath, Overlay.CheckedOut);

                                DataModel dashboardData;
                                // When the dashboard is not ready, the failure is only logged. The
                                // server check-out has already happened and the result stays Ok.
                                if (GetDashboardDataModel(out dashboardData) == SfResult.Ok)
                                {
                                    dashboardData.CICO.SetCheckOutState(new CheckedOutFile(localPath, coExpirationDateUtc ?? DateTime.MinValue, true, lockId));
                                }
                                else
                                {
                                    trace.Error($"Failed to set dashboard checkout state for {localPath}");
                                }
                            }
                            catch (Exception e)
                            {
                                // SetCicoStateFail means the server check-out succeeded but the
                                // local state update threw.
                                trace.Error("Failed to set check-out state or write it to global prime for file '{0}'", localPath);
                                trace.Except(e);
                                result = SfResult.SetCicoStateFail;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (result == SfResult.Ok)
                        {
                            trace.Error("Failed to open Prime DB for folder '{0}'", folderPath);
                            trace.Except(e);
                            result = SfResult.OperationFailed;
                        }

                        throw;
                    }
                }
                catch (Exception e)
                {
                    if (result == SfResult.Ok)
                    {
                        trace.Error("Unhandled exception");
                        trace.Except(e);
                        // Exceptions that no inner step gave a code for are reported as
                        // APIFessFail.
                        result = SfResult.APIFessFail;
                    }
                }

                return result;
            }
            finally
            {
                if (bFromProtocolHandler)
                {
                    if (result != SfResult.Ok)
                    {
                        trace.Error("<<<--- SYNCAPI: CheckOutFile failed; error {0}", result);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: CheckOutFile succeeded");
                    }
                }
                trace.Exit();
            }
        }
        
        /// <summary>
        /// Checks the in file.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="bFromProtocolHandler">if set to <c>true</c> [b from protocol handler].</param>
        /// <returns></returns>
        public SfResult CheckInFile(string localPath, bool bFromProtocolHandler = false)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SfResult result = SfResult.Ok;

            try
            {
                if (bFromProtocolHandler)
                {
                    trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: CheckInFile starting for file '{0}'", localPath);
                }

                localPath = this._folderLinks.ToLinkBasedPath(localPath);

                SyncJob job = null;

                result = GetJobForPath(localPath, out job);

                if (result != SfResult.Ok)
                {
                    trace.Error("GetJobForPath failed (no sync job found for the file)");
                    return result;
                }

                var db = job.PrimeStorage;

                try
                {
                    var folderPath = Path.GetDirectoryName(localPath);

                    var filename = Path.GetFileName(localPath);

                    try
                    {
                        // As in CheckOutFile, the file needs a prime record for its remote id.
                        SFPrimeFile fileRecord = db.Select<SFPrimeFile>(localPath);

                        if (fileRecord == null)
                        {
                            trace.Error("No Prime DB record found for file '{0}'", filename);
                            result = SfResult.OperationFailed;
                            throw new Exception();
                        }

                        // The lock id that CheckOutFile stored is read straight from the dashboard
                        // data. When there is no entry, an empty lock id is sent.
                        var cicoFile = _dashboardDataModelService.DashboardData.CICO.GetCheckOutState(localPath);

                        var helper = GetApiHelper(job, ApiUsage.IPC, true);
                        helper.Invoke(() =>
                        {
                            trace.Log("Checking in file '{0}'", localPath);
                            // Check-in passes the remote file id together with the lock id from
                            // the dashboard.
                            helper.API.CheckInFile(fileRecord.ID,cicoFile==null?string.Empty:cicoFile.LockId);
                        });

                        // Checked after Invoke, so a failed check-in skips the local state changes
                        // below.
                        if (!helper.Success)
                        {
                            trace.Error("APIHelper failed with result '{0}', errorCode '{1}', errorMessage '{2}'", helper.Result, helper.ErrorCode, helper.ErrorMessage);
                            result = helper.Result;
                            throw new Exception();
                        }

                        try
                        {
                            // The overlay goes back to Synced and the dashboard check-out entry is
                            // cleared, which mirrors the two steps of CheckOutFile.
                            job.Overlays.Set(localPath, Overlay.Synced);

                            DataModel dashboardData;
                            if (GetDashboardDataModel(out dashboardData) == SfResult.Ok)
                            {
                                dashboardData.CICO.ClearCheckOutState(localPath);
                            }
                            else
                            {
                                // An unready dashboard is only logged, and the check-in result
                                // stays Ok.
                                trace.Error($"Failed to clear dashboard checkout state for {localPath}");
                            }
                        }
                        catch (Exception e)
                        {
                            trace.Error("Failed to set check-in state for file '{0}'", localPath);
                            trace.Except(e);
                            // The server check-in succeeded, but updating the local state threw.
                            result = SfResult.SetCicoStateFail;
                        }
                    }
                    catch (Exception e)
                    {
                        if (result == SfResult.Ok)
                        {
                            trace.Error("Failed to open Prime DB for folder '{0}'", folderPath);
                            trace.Except(e);
                            result = SfResult.OperationFailed;
                        }

                        throw;
                    }
                }
                catch (Exception e)
                {
                    if (result == SfResult.Ok)
                    {
                        trace.Error("Unhandled exception");
                        trace.Except(e);
                        // Exceptions that no inner step gave a code for become APIFessFail, the
                        // same code CheckOutFile uses.
                        result = SfResult.APIFessFail;
                    }
                }

                return result;
            }
            finally
            {
                if (bFromProtocolHandler)
                {
                    if (result != SfResult.Ok)
                    {
                        trace.Error("<<<--- SYNCAPI: CheckInFile failed; error {0}", result);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: CheckInFile succeeded");
                    }
                }
                trace.Exit();
            }
        }

        /// <summary>
        /// Gets the file link.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="url">The URL.</param>
        /// <param name="bFromProtocolHandler">if set to <c>true</c> [b from protocol handler].</param>
        /// <returns></returns>
        public SfResult GetFileLink(string localPath, out string url, bool bFromProtocolHandler = false)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SfResult result = SfResult.Ok;

            try
            {
                if (bFromProtocolHandler)
                {
                    trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: GetFileLink starting for file '{0}'", localPath);
                }

                localPath = this._folderLinks.ToLinkBasedPath(localPath);

                // Empty on every failure path. It is set only when a share is created.
                url = string.Empty;

                SyncJob job = null;

                result = GetJobForPath(localPath, out job);

                if (result != SfResult.Ok)
                {
                    trace.Error("GetJobForPath failed (no sync job found for the file)");
                    return result;
                }

                var db = job.PrimeStorage;

                try
                {
                    string folderId;
                    // The parent folder is everything before the last separator. For
                    // "C:\S\d\f.txt", folderPath is "C:\S\d" and parentFolderName is "d".
                    var folderPath = localPath.Substring(0, localPath.LastIndexOf(Path.DirectorySeparatorChar));
                    var parentFolderName = folderPath.Substring(folderPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                    // Case-insensitive comparison with the job root. A file directly in the root
                    // uses the job's folder id without a database lookup.
                    if (folderPath.ToLower() == job.LocalFolderPath.ToLower())
                    {
                        folderId = job.FolderId;
                    }
                    else
                    {
                        try
                        {
                            // A deeper parent folder needs its own prime record to supply the
                            // folder id the share is created in.
                            SFPrimeFolder folderRecord = db.Select<SFPrimeFolder>(folderPath);

                            if (folderRecord != null)
                            {
                                folderId = folderRecord.ID;
                            }
                            else
                            {
                                trace.Error("No Prime DB record found for folder '{0}'", parentFolderName);
                                result = SfResult.OperationFailed;
                                throw new Exception();
                            }
                        }
                        catch (Exception e)
                        {
                            if (result == SfResult.Ok)
                            {
                                trace.Error("Failed to open Prime DB for parentFolder '{0}'", folderPath);
                                trace.Except(e);
                                result = SfResult.OperationFailed;
                            }

                            // Rethrown to the outer catch, which keeps the code already set.
                            throw;
                        }
                    }

                    // The file name is the text after the last separator. It becomes the share's
                    // name in CreateSendShare.
                    var filename = localPath.Substring(localPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    try
                    {
                        // The file's prime record supplies the remote file id for the share.
                        SFPrimeFile fileRecord = db.Select<SFPrimeFile>(localPath);

                        if (fileRecord == null)
                        {
                            trace.Error("No Prime DB record found for file '{0}'", filename);
                            result = SfResult.OperationFailed;
                            throw new Exception();
                        }

                        var helper = GetApiHelper(job, ApiUsage.IPC, true);

                        // Checked before any call, so a helper that failed to build stops the
                        // method here.
                        if (!helper.Success)
                        {
                            trace.Error("APIHelper failed with result '{0}', errorCode '{1}', errorMessage '{2}'", helper.Result, helper.ErrorCode, helper.ErrorMessage);
                            result = helper.Result;
                            throw new Exception();
                        }

                        string shareId;

                        // Creates a send share containing just this file, placed in its parent
                        // folder. The method's result is whatever CreateSendShare reports.
                        result = CreateSendShare(helper, filename, folderId, fileRecord.ID, out shareId); 

                        if (result == SfResult.Ok)
                        {
                            // The URL is built only when the share was created, so any failure
                            // leaves url empty.
                            url = this.BuildURL(shareId);
                        }
                    }
                    catch (Exception e)
                    {
                        if (result == SfResult.Ok)
                        {
                            trace.Error("Failed to open Prime DB for folder '{0}'", folderPath);
                            trace.Except(e);
                            result = SfResult.OperationFailed;
                        }

                        throw;
                    }
                }
                catch (Exception e)
                {
                    if (result == SfResult.Ok)
                    {
                        trace.Error("Unhandled exception");
                        trace.Except(e);
                        result = SfResult.GetLinkFail;
                    }
                }

                return result;
            }
            finally
            {
                if (bFromProtocolHandler)
                {
                    if (result != SfResult.Ok)
                    {
                        trace.Error("<<<--- SYNCAPI: GetFileLink failed; error {0}", result);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: GetFileLink succeeded");
                    }
                }
                trace.Exit();
            }
        }

        /// <summary>
        /// Gets the link expiration string from the Outlook plugin account settings,
        /// unless the user has configured one and the account does not lock it.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        private string GetExpirationStringFromOutlookInfo(OutlookPluginAccountSettings settings)
        {
            // Null when no expiration applies. CreateSendShare then keeps the app option default.
            string expirationDatatring = null;

            // When the account locks the expiration, only the account default is used and the
            // user's own setting is ignored.
            if (settings.LinkExpirationLocked)
            {
                if (string.IsNullOrEmpty(settings.LinkExpirationDefault) == false)
                {
                    expirationDatatring = settings.LinkExpirationDefault;
                }
            }
            else
            {
                // When the expiration is not locked, the user's setting comes first and the
                // account default is the fallback. For example, user "1 week" with account "1 day"
                // gives "1 week", and no user setting gives "1 day".
                string expiration = Settings.ContextMenu.DownloadExpiration;
                if (string.IsNullOrEmpty(expiration) == false)
                {
                    expirationDatatring = expiration;
                }
                else if (string.IsNullOrEmpty(settings.LinkExpirationDefault) == false)
                {
                    expirationDatatring = settings.LinkExpirationDefault;
                }
            }

            return expirationDatatring;
        }

        /// <summary>
        /// Works out the link expiration from cached or freshly fetched account settings, falling
        /// back to the local setting and then the app default. It then creates the share through
        /// the helper and returns its id. Any failure leaves shareId empty and returns a specific
        /// or a generic code.
        /// </summary>
        private SfResult CreateSendShare(APIHelper helper, string fileName, string folderId, string fileId, out string shareId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            shareId = string.Empty;
            string tempId = string.Empty;
            SfResult result = SfResult.Ok;

            // Set the donwload expiration value to registry value if available.
            // Otherwise use the default value from app.config file.
            DateTime downloadExpiration = AppSettings.Options.DownloadExpiration;
            // Controls whether the share link points to the latest version of the file. It is
            // passed through unchanged.
            var linkToLatestVersionOfFile = Settings.ContextMenu.LinkToLatestVersionOfFile;

            // The starting value is the local setting. Whichever account settings source is used
            // below may overwrite it, and may set it to null.
            string expiration = Settings.ContextMenu.DownloadExpiration;
            // Fetched including expired entries, so the stale value is still available as a
            // fallback if the API call fails.
            CacheItem<OutlookPluginAccountSettings> cachedOutlookInformation = apiCache.GetIncludingExpired(_outlookPluginInfoCacheKey);

            // A fresh cache entry avoids the API call entirely.
            if (cachedOutlookInformation != null && !cachedOutlookInformation.IsExpired)
            {
                expiration = GetExpirationStringFromOutlookInfo(cachedOutlookInformation.Value);
            }
            else
            {
                // get the settings for this user, as it may have a preference set via the outlook plugins
                OutlookPluginAccountSettings outlookSettings = helper.API.GetOutlookPluginAccountSettings();
                // A successful fetch decides the expiration and refreshes the cache for later
                // shares.
                if (helper.Success && outlookSettings != null)
                {
                    expiration = GetExpirationStringFromOutlookInfo(outlookSettings);
                    apiCache.AddOrUpdate(_outlookPluginInfoCacheKey, outlookSettings);
                }
                else
                {
                    // When the fetch fails, an expired cache entry still decides the expiration.
                    // With no entry at all, the local setting stays.
                    if (cachedOutlookInformation != null)
                    {
                        expiration = GetExpirationStringFromOutlookInfo(cachedOutlookInformation.Value);
                    }
                }
            }

            // The expiration string is looked up as a named value. A null match leaves the app
            // option date in place.
            if (string.IsNullOrEmpty(expiration) == false)
            {
                var matchingName = NamedEnums.LinkAcessExpirationNamedEnum[expiration];
                if (matchingName != null)
                {
                    // The named period is converted into an absolute expiration date.
                    downloadExpiration = FileExpiration.GetExpirationDate((LinkAcessExpiration)matchingName);
                }
            }

            try
            {
                // Requiring user info applies only when login is not required, because the
                // non-short-circuit & ANDs the negated login flag with the user info flag. With
                // login required the result is false; with login not required and user info
                // required it is true.
                helper.Invoke(
                    () =>
                    tempId = helper.API.CreateNewSendShareID(
                        "Send",
                        !string.IsNullOrEmpty(fileName) ? fileName : "Send",
                        AppSettings.Options.RequireLoginForDownload,
                        !(AppSettings.Options.RequireLoginForDownload) &
                        AppSettings.Options.RequireUserInfoForDownload,
                        folderId,
                        new string[] { fileId },
                        downloadExpiration,
                        AppSettings.Options.MaxDownloadsFromLink,
                        AppSettings.Options.NotifyWhenDownloadOccurs,
                        linkToLatestVersionOfFile));

                // A failed call sets the helper's result and jumps to the catch, which keeps that
                // code.
                if (!helper.Success)
                {
                    trace.Error("CreateNewSendShareID failed with result '{0}', errorCode '{1}', errorMessage '{2}'", helper.Result, helper.ErrorCode, helper.ErrorMessage);
                    trace.Exit();
                    result = helper.Result;
                    throw new Exception();
                }

                // Even when the call reports success, an empty id counts as a failure,
                // NewShareFail.
                if (!string.IsNullOrEmpty(tempId))
                {
                    shareId = tempId;
                }
                else
                {
                    trace.Error("CreateNewShareID failed (empty shareID returned)");
                    result = SfResult.NewShareFail;
                }
            }
            catch (Exception e)
            {
                if (result == SfResult.Ok)
                {
                    trace.Error("Unhandled APIHelper exception");
                    trace.Except(e);
                    result = SfResult.NewShareFail;
                }
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// The link host is built from the user's subdomain and top-level domain settings, and the
        /// share id is the last path segment.
        /// </summary>
        private string BuildURL(string shareId)
        {
            return $"https://{Settings.User.Subdomain}.{Settings.User.Tld}/d/{shareId}";
        }

        /// <summary>
        /// Gets the folder URL.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="url">The URL.</param>
        /// <param name="bFromProtocolHandler">if set to <c>true</c> [b from protocol handler].</param>
        /// <returns></returns>
        public SfResult GetFolderUrl(string localPath, out string url, bool bFromProtocolHandler = false)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SfResult result = SfResult.Ok;

            try
            {
                if (bFromProtocolHandler)
                {
                    trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: GetFolderUrl starting for folder '{0}'", localPath);
                }

                localPath = this._folderLinks.ToLinkBasedPath(localPath);

                // The template takes subdomain, top-level domain and auth id, in that order. It
                // asks the server for a login URL.
                const string baseUrlTemplate = "https://{0}.{1}/rest/getloginurl.aspx?authid={2}";

                url = string.Empty;

                SyncJob job = null;

                result = GetJobForPath(localPath, out job) ;

                if (result != SfResult.Ok)
                {
                    trace.Error("GetJobForPath failed (no sync job found for the folder)");
                    return result;
                }

                var db = job.PrimeStorage;

                try
                {
                    string folderId;

                    // The job root needs no lookup. Any other folder is resolved through its prime
                    // record below.
                    if (localPath.ToLower() == job.LocalFolderPath.ToLower())
                    {
                        folderId = job.FolderId;
                    }
                    else
                    {
                        // Remove trailing separator
                        localPath = localPath.TrimEnd(Path.DirectorySeparatorChar);

                        // folderPath is only used in the log message when the database lookup
                        // throws.
                        var folderPath = localPath.Substring(0, localPath.LastIndexOf(Path.DirectorySeparatorChar));

                        var folderName = localPath.Substring(localPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                        try
                        {
                            // Looked up by the folder's own path, with the trailing separator
                            // already removed.
                            SFPrimeFolder folderRecord = db.Select<SFPrimeFolder>(localPath);

                            if (folderRecord == null)
                            {
                                trace.Error("No Prime DB record found for folder '{0}'", folderName);
                                result = SfResult.OperationFailed;
                                throw new Exception();
                            }

                            folderId = folderRecord.ID;
                        }
                        catch (Exception e)
                        {
                            if (result == SfResult.Ok)
                            {
                                trace.Error("Failed to open Prime DB for folder '{0}'", folderPath);
                                trace.Except(e);
                                result = SfResult.OperationFailed;
                            }

                            throw e;
                        }
                    }

                    // An IPC helper without retry handlers. Its Success flag is checked before and
                    // after the item info call.
                    var helper = GetApiHelper(job, ApiUsage.IPC, true);
                    {
                        if (!helper.Success)
                        {
                            trace.Error("APIHelper failed with result '{0}', errorCode '{1}', errorMessage '{2}'", helper.Result, helper.ErrorCode, helper.ErrorMessage);
                            result = helper.Result;
                            throw new Exception();
                        }

                        DirectoryEntry4 folder = null;
                        try
                        {
                            // Fetches the folder's item info. Its ID is what goes into the final
                            // URL.
                            helper.Invoke(() =>
                                            {
                                                trace.Log(FunctionTraceLevel.Detailed, "Getting info for '{0}'", folderId);
                                                folder = helper.API.GetItemInfo(folderId);
                                            });
                        }
                        catch (Exception e)
                        {
                            if (result == SfResult.Ok)
                            {
                                trace.Error("Unhandled APIHelper exception");
                                trace.Except(e);
                                result = SfResult.GetFolderLinkFail;
                            }
                        }

                        // Checked after the call, so a failed item info request stops the method
                        // before the login request is made.
                        if (!helper.Success)
                        {
                            trace.Error("WW.GetItemInfo2 failed with result '{0}', errorCode '{1}', errorMessage '{2}'", helper.Result, helper.ErrorCode, helper.ErrorMessage);
                            result = helper.Result;
                            throw new Exception();
                        }

                        string authId;

                        // Without an auth id, the method returns LoginFail at once. The finally
                        // block still logs the result.
                        if (!_authService.TryGetAuthId(out authId))
                        {
                            result = SfResult.LoginFail;
                            return result;
                        }

                        // A synchronous GET with cookies off. Its response body carries the
                        // login-based base URL.
                        var request = HttpWebRequestFactory.CreateWebRequest(string.Format(baseUrlTemplate, Settings.User.Subdomain, Settings.User.Tld, authId), null, enableCookies: false);

                        request.Method = "GET";

                        using (WebResponse resp = request.GetResponse())
                        {
                            using (Stream responseStream = resp.GetResponseStream())
                            {
                                using (StreamReader sr = new StreamReader(responseStream))
                                {
                                    // Only the first line of the response is read.
                                    var baseUrl = sr.ReadLine();

                                    // An empty first line, or one starting with "ERROR:" (ordinal
                                    // comparison, case-sensitive), counts as a login failure.
                                    if (string.IsNullOrEmpty(baseUrl) || baseUrl.StartsWith("ERROR:", false, System.Globalization.CultureInfo.InvariantCulture))
                                    {
                                        trace.Error("Failed to login the user to get the baseUrl");
                                        result = SfResult.LoginFail;
                                        throw new System.Exception();
                                    }
                                    // The folder command and the folder's remote id are appended
                                    // to the login URL.
                                    url = baseUrl + "&cmd=f&id=" + folder.ID;                                    
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (result == SfResult.Ok)
                    {
                        trace.Error("Unhandled exception");
                        trace.Except(e);
                        result = SfResult.GetLinkFail;
                    }
                }

                return result;
            }
            finally
            {
                if (bFromProtocolHandler)
                {
                    if (result != SfResult.Ok)
                    {
                        trace.Error("<<<--- SYNCAPI: GetFolderUrl failed; error {0}", result);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: GetFolderUrl succeeded");
                    }
                }
                trace.Exit();
            }
        }

        /// <summary>
        /// Adds the restored job.
        /// </summary>
        /// <param name="jobs">The jobs.</param>
        private SfResult AddRestoredJob(List<SyncJob> jobs )
        {
            // Adds each restored job to the collection, grants its folder full access, then starts
            // monitoring and schedules a sync for every job that was added. One job failing does
            // not stop the others.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);

            List<SyncJob> jobsToQueue = new List<SyncJob>();
            // The lock covers every add, so the collection is replaced at most once and no reader
            // sees a half-restored set.
            lock (this._lock)
            {
                foreach (var job in jobs)
                {
                    try
                    {
                        // The first restored job creates the real collection, rooted at the
                        // configured root location.
                        if (!_jobs.Initialized)
                        {
                            _jobs = new SyncJobCollection(Settings.Folders.RootLocation);
                        }

                        _jobs.Add(job);

                        // A job whose add or permission step throws is logged and left out of
                        // jobsToQueue.
                        PermissionManagerFactory.GetPermissionManager().SetFolderPermissions(Permissions.FullAccess, job.LocalFolderPath);
                        jobsToQueue.Add(job);
                    }
                    catch (Exception e)
                    {
                        trace.Error("Failed to restore job {0}", job);
                        trace.Except(e);
                    }
                }

                // The configured event is published only when at least one job was restored.
                if (jobsToQueue.Count > 0)
                {
                    this.PublishEvent(new SyncConfiguredEvent());
                }
            }

            // Monitoring starts after the lock is released. Each call subscribes the job's folder
            // id to ENS and creates its file monitor.
            jobsToQueue.ForEach(QueueSyncJob);

            // After a change to the maximum folder length, a full sync runs instead of the lighter
            // startup sync.
            if (Settings.FileSystem.MaxFolderLengthChanged)
            {
                _jobScheduler.ScheduleFullSync(jobsToQueue.ToArray());
            }
            else
            {
                _jobScheduler.ScheduleStartupSync(jobsToQueue.ToArray());
            }

            trace.Exit();

            // A partial restore reports InvalidHandle, but the jobs that did restore are already
            // monitored and scheduled.
            if (jobsToQueue.Count != jobs.Count)
            {
                return SfResult.InvalidHandle;
            }

            return SfResult.Ok;
        }

        /// <summary>
        /// Queues the sync job.
        /// </summary>
        /// <param name="job">The job.</param>
        private void QueueSyncJob(SyncJob job)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Starting monitoring is the only step taken to queue a job; scheduling is left to the
            // caller.
            this.BeginSyncJobMonitoring(job);
            trace.Exit();
        }

        /// <summary>
        /// Begins the synchronize job monitoring.
        /// </summary>
        /// <param name="job">The job.</param>
        private void BeginSyncJobMonitoring(SyncJob job)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);

            // The ENS subscription happens on every call, even when the job already has a monitor.
            this._ensClientWrapper.Subscribe(job.FolderId);
            // An early check avoids building a monitor for a job that already has one.
            lock (this._lock)
            {
                if (this._localFilesystemMonitors.ContainsKey(job))
                {
                    trace.Exit();
                    return;
                }
            }

            RealTimeFileMonitor localMonitor = null;

            try
            {
                // Built outside the lock, so other lock users are not held up while the monitor is
                // set up.
                localMonitor = new RealTimeFileMonitor(job.LocalFolderPath, _folderMonitorFactory, _shell, job.Overlays, _underConstruction);
            }
            catch (Exception e)
            {
                // A job whose monitor fails to build still syncs from ENS events and the cloud
                // check loop, but local edits are not picked up.
                trace.Error("Exception initializing local file watcher for {0} local changes will not be picked up", job);
                trace.Except(e);
                trace.Exit();
                return;
            }

            bool alreadyExists = false;

            // A second check under the lock catches another caller that added a monitor in the
            // meantime. The loser disposes its own monitor below.
            lock (this._lock)
            {
                if (this._localFilesystemMonitors.ContainsKey(job))
                {
                    alreadyExists = true;
                }
                else
                {
                    this._localFilesystemMonitors.Add(job, localMonitor);
                }
            }

            if (alreadyExists)
            {
                localMonitor.Dispose();
            }
            else
            {
                // Handlers are attached only after the monitor is in the dictionary, so the first
                // change event can already find it there.
                localMonitor.Change += this.LocalFilesystemMonitor_EventReceived;
                localMonitor.Error += this.LocalFilesystemMonitor_Error;
            }

            trace.Exit();
        }

        /// <summary>
        /// Ends the synchronize job monitoring.
        /// </summary>
        /// <param name="job">The job.</param>
        private void EndSyncJobMonitoring(SyncJob job)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);

            // Unsubscribes from ENS even when the job has no monitor entry.
            this._ensClientWrapper.Unsubscribe(job.FolderId);

            try
            {
                RealTimeFileMonitor localFileMonitor;
                lock (_lock)
                {
                    // The return inside the try still runs the finally block, so the trace exits
                    // on this path too.
                    if (!this._localFilesystemMonitors.TryGetValue(job, out localFileMonitor))
                    {
                        return;
                    }
                    // Removed under the lock, so the change handler stops finding this monitor
                    // before it is disposed.
                    this._localFilesystemMonitors.Remove(job);
                }

                // Handlers are detached before Dispose, so no event reaches the service from a
                // monitor that is being torn down.
                localFileMonitor.Change -= this.LocalFilesystemMonitor_EventReceived;
                localFileMonitor.Error -= this.LocalFilesystemMonitor_Error;

                localFileMonitor.Dispose();
            }
            catch (Exception e)
            {
                trace.Error("Failed to clean up file monitor for {0}", job);
                trace.Except(e);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Rejects a job whose path an existing job already covers, creates its prime storage,
        /// overlays and id, adds it, creates the folder, starts monitoring, schedules a new-job
        /// scan and saves the config. A SQLite failure while creating storage is rethrown instead
        /// of being turned into a result.
        /// </summary>
        public SfResult AddNewJob(SyncJob job, out int jobId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Loads the dashboard data first if it is not ready, so the later dashboard-based
            // calls for this job can find it.
            if (!this._dashboardDataModelService.IsDashboardDataReady)
            {
                _dashboardDataModelService.LoadDashboardData();
            }

            jobId = 0;

            SyncJob job2;
            // The path check runs before any storage is created, so a duplicate leaves no database
            // entry behind.
            if (_jobs.TryGetByPath(job.LocalFolderPath, out job2))
            {
                trace.Error($"Job '{job.LocalFolderPath}' was not added as found by path among jobs");
                return SfResult.JobAlreadyExists;
            }

            try
            {
                // Inserts a new root into the global prime database. A SQLite error publishes a
                // write-failure event and then propagates to the caller.
                job.PrimeStorage = this.CreatePrimeStorage(job);
            }
            catch (System.Data.SQLite.SQLiteException e)
            {
                trace.Error($"Failed to create primedb entry for '{job.LocalFolderPath}': Result Code: {e.ResultCode}");
                PublishEvent(new SyncDatabaseWriteFailedEvent());
                throw;
            }
            
            // A job with files to bring down starts with an InProgress overlay; a job with no
            // files starts with none.
            var initialOverlay = job.FileCount <= 0? (Overlay?)null : Overlay.InProgress ;
            job.Overlays = new StateKeeper2(job.LocalFolderPath, _shell, initialOverlay);
            // Every job shares the service's pause controller.
            job.PauseController = this._jobPauseController;

            lock (_lock)
            {
                // The first job ever added creates the real collection and gets id 1.
                if (!_jobs.Initialized)
                {
                    _jobs = new SyncJobCollection(Settings.Folders.RootLocation);
                    job.Id = 1;
                }
                else
                {
                    // Later jobs get the highest current id plus one, so ids 1, 2 and 5 give 6,
                    // and an id freed by removing the highest job is handed out again.
                    job.Id = _jobs.Count == 0 ? 1 : _jobs.Max(j => j.Id) + 1;
                }

                jobId = (int)job.Id;

                _jobs.Add(job);
            }

            try
            {
                // A missing local folder is created and given full access. Failure is only logged,
                // and the job stays added.
                var di = new DirectoryInfo(job.LocalFolderPath);

                if (!di.Exists)
                {
                    di.Create();
                    PermissionManagerFactory.GetPermissionManager().SetFolderPermissions(Permissions.FullAccess, di.FullName);
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
                trace.Error("Unable to create directory for job {0}", job.LocalFolderPath);
            }

            // Monitoring starts before the scan is scheduled, so local changes made during the
            // first scan are seen.
            this.QueueSyncJob(job);

            this._jobScheduler.ScheduleNewJobScan(job);

            // Saved under the id assigned above, which is also the key used later by
            // RemoveSyncConfig.
            this.SaveSyncConfig(job);

            // The configured event is published only when this job is the only one, that is, when
            // sync has just gone from zero jobs to one.
            if (_jobs.Count == 1)
            {
                PublishEvent(new SyncConfiguredEvent());
            }

            trace.Exit();

            return SfResult.Ok;
        }

        public SfResult AddExcludedFolderForJob(int jobId, string folderId, string localPath)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var status = SfResult.Ok;

            try
            {
                PrimeStorageRoot primeStorage;

                // The prime storage comes from whichever job covers localPath. A path that no job
                // covers returns that lookup's result at once.
                status = GetPrimeStorage(localPath, out primeStorage);

                if (status != SfResult.Ok)
                {
                    trace.Error("GetPrimeStorage failed");
                    return status;
                }

                lock (_lock)
                {
                    SyncJob job = _jobs.SingleOrDefault(j => j.Id == jobId);

                    if (job == null)
                    {
                        status = SfResult.InvalidArg;
                        return status;
                    }

                    // The exclusion is recorded and saved before the local copy is deleted.
                    job.ExcludedFolderIds.Add(folderId);

                    this.SaveSyncConfig(job);

                    // The folder's prime record is deleted using the path without its trailing
                    // separator.
                    primeStorage.Delete(localPath.TrimEnd(Path.DirectorySeparatorChar));

                    DataModel dashboardData;                    
                    // Recent files, error files and check-out entries under the folder are dropped
                    // from the dashboard.
                    if (GetDashboardDataModel(out dashboardData) == SfResult.Ok)
                    {
                        dashboardData.RecentFiles.RemoveFolderPath(localPath);
                        dashboardData.ErrorFiles.RemoveFolderPath(localPath);
                        dashboardData.CICO.ClearCheckOutStateForFolder(localPath);
                    }
                }

                // Marking the path as under construction during the delete tells the file monitor
                // to treat the removal as the service's own change.
                using (new UnderConstructionState(_underConstruction, localPath))
                {
                    // A failed recycle or delete is only logged. The exclusion has already been
                    // saved and the status stays Ok.
                    var result = _shell.MoveFileToRecycleBinOrDelete(localPath, true);

                    if (result != SfResult.Ok)
                    {
                        trace.Error($"Failed to move folder '{localPath}' to RecycleBin, Error: {result}.");
                    }
                }

                return status;
            }
            finally
            {
                trace.Exit();
            }
        }

        public SfResult RemoveExcludedFolderForJob(int jobId, string folderId, string localPath)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                lock (_lock)
                {
                    SyncJob job = _jobs.SingleOrDefault(j => j.Id == jobId);
                    if (job == null)
                    {
                        trace.Error($"Failed to remove folder {localPath} from excluded as job {jobId} was not found");
                        return SfResult.InvalidArg;
                    }

                    // The exclusion is removed, ProgenyEditDateUtcTicks is zeroed and the config
                    // is saved, all under the lock.
                    job.ExcludedFolderIds.Remove(folderId);
                    job.ProgenyEditDateUtcTicks = 0;
                    this.SaveSyncConfig(job);
                }

                // The folder is recreated after the config is saved. If creation fails, the method
                // returns JobCreationError even though the exclusion is already gone.
                Directory.CreateDirectory(localPath);

                return SfResult.Ok;
            }
            catch (Exception e)
            {
                trace.Error($"Failed to create a directory {localPath}");
                trace.Except(e);
                return SfResult.JobCreationError;
            }
            finally
            {
                trace.Exit();
            }
        }

        public SfResult RemoveAllExcludedFolderForJob(int jobId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SyncJob job;
            var status = SfResult.Ok;
            lock (_lock)
            {
                job = _jobs.SingleOrDefault(j => j.Id == jobId);
                if (job == null)
                {
                    status = SfResult.InvalidArg;
                    trace.Exit(); 
                    return status;
                }

                // The config is saved only when there were exclusions to clear, so an empty list
                // causes no write.
                if (job.ExcludedFolderIds.Count > 0)
                {
                    job.ExcludedFolderIds.Clear();
                    job.ProgenyEditDateUtcTicks = 0;
                    this.SaveSyncConfig(job);
                }
            }
            trace.Exit();
            return status;
        }

        /// <summary>
        /// Removes the job.
        /// </summary>
        /// <param name="id">The job identifier.</param>
        public SfResult RemoveJob(int id)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SfResult status = SfResult.Ok;
            SyncJob job = null;
            bool isLastJob = false;

            // The job is marked deleted and removed from the collection under the lock, and
            // whether it was the last job is noted there too.
            lock (this._lock)
            {
                job = _jobs.SingleOrDefault(j => j.Id == id);
                if (job != null)
                {
                    job.Deleted = true;

                    _jobs.Remove(job);

                    if (_jobs.Count == 0)
                    {
                        isLastJob = true;
                    }
                }
                else
                {
                    status = SfResult.InvalidArg;
                }
            }

            if (status == SfResult.Ok)
            {
                trace.Log("Removing job {0}", job);

                job.ShallowCopy();

                trace.Log("Canceling file monitor for {0}", job);

                // Ends the ENS subscription and the file monitor for the removed job.
                this.EndSyncJobMonitoring(job);

                // The unconfigured event is published only when no jobs remain.
                if (isLastJob)
                {
                    trace.Log("Job {0} was the last one that was configured", id);
                    PublishEvent(new SyncUnconfiguredEvent());
                }

                trace.Log("Removing syncconfig entry for {0}", job);

                // Removes the saved config entry by assigning null under the job's id.
                this.RemoveSyncConfig((uint)id);

                // The trailing separator is trimmed before the path is used as the key for
                // removing dashboard entries.
                job.LocalFolderPath = job.LocalFolderPath.TrimEnd(Path.DirectorySeparatorChar);

                trace.Log("Removing primedb entry for {0}", job);

                PrimeStorageRoot db = job.PrimeStorage;

                if (db != null)
                {
                    try
                    {
                        // Opens the global prime database to delete this job's root. A SQLite
                        // failure publishes a removal-failure event, but the job is still removed
                        // from memory.
                        using (SFPrimeDatabase idb = new SFPrimeDatabase(false))
                        {
                            db.DeleteFromRoot(idb);
                        }
                    }
                    catch (System.Data.SQLite.SQLiteException e)
                    {
                        trace.Error($"Failed to remove primedb entry for {job} : Result Code: {e.ResultCode}"); 
                        PublishEvent(new SyncDatabaseRecordRemovalFailedEvent());
                    }
                    catch (Exception e)
                    {
                        trace.Error($"Failed to remove primedb entry for {job}");
                        trace.Except(e);
                    }
                }


                DataModel dashboardData;
                // Recent files, error files and check-out entries for the job's folder are dropped
                // when the dashboard is ready.
                if (this.GetDashboardDataModel(out dashboardData) == SfResult.Ok)
                {
                    trace.Log("Removing dashboard db entry for {0}", job);
                    dashboardData.RecentFiles.RemoveFolderPath(job.LocalFolderPath);
                    dashboardData.ErrorFiles.RemoveFolderPath(job.LocalFolderPath);

                    trace.Log("Clearing CICO state for {0}", job);
                    dashboardData.CICO.ClearCheckOutStateForFolder(job.LocalFolderPath);
                }

                trace.Log("Job removal complete {0}", job);

                // The job is already out of the collection, so this check sees only the remaining
                // jobs. If none of them uses the same zone proxy host, the last-job-in-zone event
                // is published.
                if (!(job.ZkProxyUri).IsNullOrEmpty() && !JobExistsForZone(new Uri(job.ZkProxyUri).Host))
                {
                    _eventService.Publish(new LastJobInRestrictedZoneRemovedEvent(job.ZkProxyUri));
                }

            }
            trace.Exit();

            return status;
        }

        /// <summary>
        /// Hosts are compared with string.Equals, which is case-sensitive. Parsing each stored
        /// proxy URI with new Uri throws when a URI is malformed.
        /// </summary>
        private bool JobExistsForZone(string hZKProxyUriHost)
        {
            var jobExistsForZone = this.GetJobsSnapshot()
                .Where(j => !j.ZkProxyUri.IsNullOrEmpty() && new Uri(j.ZkProxyUri).Host.Equals(hZKProxyUriHost))
                .Any();

            if (!jobExistsForZone)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ends the current published sync session and poses for another login
        /// </summary>
        /// <param name="bFromProtocolHandler">If the call is made from Protocol Handler</param>
        /// <returns>SfError</returns>
        public SfResult SessionLogoff(bool bFromProtocolHandler = false)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (bFromProtocolHandler)
            {
                trace.Log(FunctionTraceLevel.Detailed, "--->>> SYNCAPI: SessionLogoff starting");
            }

            SfResult result = SfResult.LogoutFail;

            if (bFromProtocolHandler)
            {
                if (result != SfResult.Ok)
                {
                    trace.Error("<<<--- SYNCAPI: SessionLogoff failed; error {0}", result);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Detailed, "<<<--- SYNCAPI: SessionLogoff succeeded");
                }
            }
            trace.Exit();
            return result;
        }

        /// <summary>
        /// Runs the job.
        /// </summary>
        /// <param name="id">The job identifier.</param>
        public SfResult RunJob(int id)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SfResult result = SfResult.InvalidArg;
            SyncJob job = null;

            lock (_lock)
            {
                // Looked up and scheduled under the same lock, so the job cannot be removed
                // between the lookup and the scan.
                job = _jobs.SingleOrDefault(j => j.Id == id);

                if (job != null)
                {
                    // A job with StopSyncing set reports JobStopSyncingIsOn and is not scheduled.
                    if (job.StopSyncing)
                    {
                        result = SfResult.JobStopSyncingIsOn;
                    }
                    else
                    {
                        trace.Log("Running Job Id {0}", job.Id);
                        this._jobScheduler.ScheduleNewJobScan(job);
                        result = SfResult.Ok;
                    }
                }
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Finishes a pending remote wipe by deleting the sync folders and then reporting
        /// completion. On success it clears the user settings and zone credentials and marks the
        /// device as wiped; on failure it records which stage failed in _wipeStatus. True means the
        /// wipe is complete.
        /// </summary>
        public bool FinishRemoteWipe()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            try
            {
                // An empty wipe token means the wipe already finished, because SendWipeDone
                // removes the token as its last step.
                if (string.IsNullOrEmpty(Settings.Device.WipeToken))
                {
                    trace.Exit("FinishRemoteWipe Already completed, Nothing to do");
                    return true;
                }

                WipeStatus? newWipeStatus;
                if (WipeAllFoldersAndSendWipeDone(out newWipeStatus))
                {
                    // Clear user settings
                    Settings.WiperUserSettings();
                    // Clear zone credentials
                    Settings.Zones.RemoveAllZoneCredentials();
                    // Set only after the folders are gone and the server has acknowledged the
                    // report.
                    Settings.Device.IsRemoteWiped = true;
                    
                    trace.Log("Remote wipe Stage 2 and 3 Successful");
                    result = true;
                }
                else
                {
                    // Stage 2 or 3 failed. ReTry again in 1 minute 
                    if (newWipeStatus.HasValue)
                    {
                        // The failed stage is remembered so the next attempt can skip deleting
                        // folders when only the server report failed.
                        _wipeStatus = newWipeStatus.Value;
                        trace.Log("Remote wipe Stage 2 and 3 UnSuccessful. Trying again in 1 minute");

                    }
                }
            }
            finally
            {
                trace.Exit();
            }
            return result;
        }

        /// <summary>
        /// Deletes the folders unless the last failure was the server report, then sends the
        /// wipe-done report. newWipeStatus is set only when a stage returns a non-OK code.
        /// </summary>
        private static bool WipeAllFoldersAndSendWipeDone(out WipeStatus? newWipeStatus)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            newWipeStatus = null;
            try
            {
                ResultCodes wipeResult = ResultCodes.OK;

                // clean the actual folders.
                if (_wipeStatus != WipeStatus.WipeNotifyServerFailed)
                {
                    // Skipped after a report failure, because the folders were already deleted in
                    // the earlier attempt.
                    wipeResult = WipeAllFolders();
                }

                if (wipeResult == ResultCodes.OK)
                {
                    // The report is sent only after a successful folder wipe, or straight away
                    // when the wipe step was skipped.
                    wipeResult = SendWipeDone();
                }

                if (wipeResult != ResultCodes.OK)
                {
                    // The ResultCodes value is converted to WipeStatus by its numeric value.
                    newWipeStatus = (WipeStatus)wipeResult;
                }

                trace.Exit();
                return wipeResult == ResultCodes.OK;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                // An exception returns false and leaves newWipeStatus null, so _wipeStatus keeps
                // its previous value.
                return false;
            }
            finally
            {
                trace.Exit();
            }
        }
        /// <summary>
        /// Deletes all the files under the sync root folder
        /// </summary>
        public static ResultCodes WipeAllFolders()
        {
            // Permanently deletes the three configured special folders and then the whole root
            // folder. The result becomes WipeFolderCleanPartial only when the root still exists
            // afterwards and holds something other than the database folder.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var result = ResultCodes.OK;
            bool success = true;
            
            // Attempt to delete these folders too, if their iCon can be restored.
            string userFolder = Settings.Folders.Personal;
            // Each special folder that is configured is deleted permanently, and a failed deletion
            // clears success.
            if (!string.IsNullOrEmpty(userFolder) && !FileDeleter.DeleteFilePermanently(userFolder))
            {
                success = false;
            }

            string favorites = Settings.Folders.Shared;
            if (!string.IsNullOrEmpty(favorites) && !FileDeleter.DeleteFilePermanently(favorites))
            {
                success = false;
            }

            string shared = Settings.Folders.Favorites;
            if (!string.IsNullOrEmpty(shared) && !FileDeleter.DeleteFilePermanently(shared))
            {
                success = false;
            }

            // Now cleanup the entire folder tree whatsoever
            string rootFolder = Settings.Folders.RootLocation;

            if (!string.IsNullOrEmpty(rootFolder))
            {
                trace.Log("Attempting to recursively delete files");
                // Deletes the whole tree under the root location recursively.
                FileDeleter.DeleteFilePermanentlyRecursiveMethod(rootFolder);
                // The outcome is judged only if something at the root path survived the recursive
                // delete.
                if ( File.Exists ( rootFolder ) || Directory.Exists ( rootFolder ) )
                {
                    //Cleanup can not be completed if only database related artifact remains
                    bool isOnlyFolderPresentIsGlobalDatabaseFolder = 
                        Directory.GetFiles(rootFolder).Length == 0 &&
                        Directory.GetDirectories(rootFolder).Length == 1 &&
                        Path.GetFileName(Directory.GetDirectories(rootFolder)[0]) == ".Database";
                    // A root that holds no files and exactly one subfolder named ".Database"
                    // counts as fully wiped.
                    if ( isOnlyFolderPresentIsGlobalDatabaseFolder )
                    {
                        trace.Log("Remote Wipe: Only global database remain. Marking as wipe complete");
                        success = true;
                    }
                    else
                    {
                        success = false;
                    }

                    // Earlier failures from the special folders matter only in this branch. When
                    // the root is gone, the result is OK.
                    if (!success)
                    {
                        result = ResultCodes.WipeFolderCleanPartial;
                    }
                }
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Sends confirmation to the MeldaRix that WIPE is done
        /// </summary>
        public static ResultCodes SendWipeDone()
        {
            // Reports wipe completion for this device to the server. On success it removes the
            // stored wipe token as its final step, so later calls to FinishRemoteWipe see nothing
            // left to do.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            var result = ResultCodes.OK;

            var tld = Settings.User.Tld;
            // Without a configured top-level domain, the control plane is looked up for the user's
            // subdomain with the default domain as fallback.
            if (String.IsNullOrEmpty(tld))
            {
                // if we do not have the TLD, way to get to the server
                // is using the default hostname.
                trace.Log("No configured TLD in registry. Using default");
                tld = ControlPlaneCache.GetApiControlPlane(Settings.User.Subdomain, AppSettings.MeldaRix.DefaultTld);
            }

            var userId = Settings.User.UserId;
            
            // Builds its own API client instead of using the provider, since the wipe may run
            // after user settings and credentials are cleared.
            MeldaRixApi api = new MeldaRixApi("secure", tld, ApiUsage.Other);
            
            DeviceUserWipe userWipe = new DeviceUserWipe
            {
                WipeToken = Settings.Device.WipeToken,
                Success = "True",
                Id = userId
            };

            // Only the presence of the token is logged, never its value.
            var wipeTokenState = string.IsNullOrEmpty(Settings.Device.WipeToken) ? "<missing>" : "<present>";

            trace.Log(string.Format("WipeToken {0} UserId {1} DeviceId {2}", wipeTokenState, userId, Settings.Device.ID));

            // The call is not made when the token, user id or device id is missing, and the result
            // is WipeNotifyServerFailed.
            if (string.IsNullOrEmpty(userWipe.WipeToken) || string.IsNullOrEmpty(userWipe.Id) || string.IsNullOrEmpty(Settings.Device.ID))
            {
                trace.Error(string.Format(
                    "Missing WipeToken/UserId or DeviceID. Can not make a call to WipeDone without required info. WipeToken {0} UserId {1} DeviceId {2}",
                    wipeTokenState, userId, Settings.Device.ID));
                result = ResultCodes.WipeNotifyServerFailed;

            }
            else
            {
                DeviceWipeReport deviceWipeReport = new DeviceWipeReport()
                {
                    Logs = new List<DeviceLogEntry>(),
                    WipeResults = new List<DeviceUserWipe>() { userWipe }
                };

                // The report carries an empty log list and one wipe result for this user.
                var response = api.ExecuteCall(new ApiV3.ApiCalls.DeviceWipeDoneCall() { DeviceId = Settings.Device.ID, WipeReport = deviceWipeReport});
                if (response.IsError == false)
                {
                    // This needs to be called very last because its a flag to indicate Stage 3.
                    Settings.Device.Remove("WipeToken");
                }
                else
                {
                    // An error response leaves the token in place, so a later retry sends the
                    // report again.
                    trace.Error("Error sending RemoteWipeDone");
                    result = ResultCodes.WipeNotifyServerFailed;
                }
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Syncs all jobs
        /// </summary>
        public SfResult FullSyncAllJobs()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);

            List<SyncJob> jobs;
            // GetAllJobs returns InvalidArg for an empty list. That is overridden below, because
            // having no jobs is not a failure here.
            SfResult result = this.GetAllJobs(out jobs);

            if (jobs.Count > 0)
            {
                // Every job gets a full sync, not the lighter startup sync.
                this._jobScheduler.ScheduleFullSync(jobs);
            }
            else
            {
                trace.Log("No job found - no need to sync.");
                result = SfResult.Ok;
            }

            trace.Exit();

            return result;
        }

        /// <summary>
        /// Pauses job execution.
        /// </summary>
        public void UserPause()
        {
            this._jobPauseController.UserPause();
        }

        /// <summary>
        /// Resumes job execution.
        /// </summary>
        public void UserUnpause()
        {
            // The paused state is captured before the change. A resume sync runs only on a
            // transition from paused to not paused, so when an internal pause is still active and
            // IsPaused stays true, nothing is scheduled.
            bool pausedBefore = this._jobPauseController.IsPaused;

            this._jobPauseController.UserUnpause();

            if (pausedBefore && !this._jobPauseController.IsPaused)
            {
                this.ScheduleResumeSync();
            }
        }

        /// <summary>
        /// Pauses job execution.
        /// </summary>
        public void InternalPause()
        {
            this._jobPauseController.InternalPause();
        }

        /// <summary>
        /// Resumes job execution.
        /// </summary>
        public void InternalUnpause()
        {
            // Same transition check as UserUnpause. For example, if the user has paused and the
            // network comes back, IsPaused stays true and no sync is scheduled.
            bool pausedBefore = this._jobPauseController.IsPaused;

            this._jobPauseController.InternalUnpause();

            if (pausedBefore && !this._jobPauseController.IsPaused)
            {
                this.ScheduleResumeSync();
            }
        }

        /// <summary>
        /// Resuming runs a startup sync for every current job, so changes made while paused are
        /// picked up.
        /// </summary>
        private void ScheduleResumeSync()
        {
            List<SyncJob> jobs = this.GetJobsSnapshot();
            this._jobScheduler.ScheduleStartupSync(jobs);
        }

        /// <summary>
        /// Sets the limit of file transfers we allow to execute concurrently. Does not cancel any transfers that are currently in progress.
        /// </summary>
        /// <param name="value">The new value to be used from now on.</param>
        public void SetConcurrentTransferLimit(int value)
        {
            // Passed straight through to the transfer queue.
            this._transferQueue.SetConcurrentTransferLimit(value);
        }

        /// <summary>
        /// Handles the PowerModeChanged event of the PowerModeEvent
        /// We track the computer going to and from suspends to avoid flooding the users with network errors
        /// when their connection wakes up.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PowerModeChangeEventArgs"/> instance containing the event data.</param>
        void _powerModeEvent_PowerModeChanged(object sender, PowerModeChangeEventArgs e)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed, "Suspending {0}", e.Suspending);

            // Records whether the system is going into suspend, for NetworkAvailability_Changed to
            // consult.
            this._systemSuspending = e.Suspending;

            // something is wrong with the network. Pause sync, and notify the user
            if (!_systemSuspending
                && !_networkMonitor.NetworkAvailable)
            {
                // On resume with no network, the service publishes the unavailable event and
                // pauses internally. NetworkAvailability_Changed unpauses once the network comes
                // back.
                this.PublishEvent(new NetworkUnavailableEvent());
                this.InternalPause();
            }

            trace.Exit();

        }

        /// <summary>
        /// Handles the NetworkAvailabilityChanged event of the NetworkAvailability control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="available">Whether the network is available.</param>
        private void NetworkAvailability_Changed(object sender, bool available)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);
            try
            {
                trace.Log("Changing network available state: {0}={1}", "available", available);

                // When the network returns, the service unpauses whether or not a suspend is under
                // way. InternalUnpause schedules a resume sync only if that leaves sync unpaused.
                if (available)
                {
                    PublishEvent(new NetworkAvailableEvent());
                    InternalUnpause();
                }
                else if (!this._systemSuspending)
                {
                    // Losing the network during a suspend is ignored, so waking up does not flood
                    // the user with errors. Otherwise sync pauses internally.
                    PublishEvent(new NetworkUnavailableEvent());
                    InternalPause();
                }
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

        /// <summary>
        /// The root folder's existence stands for "sync is configured" in PrepareDatabases and
        /// LoadSavedSyncConfig, and decides whether Start loads the dashboard.
        /// </summary>
        private bool DoesRootFolderExist()
        {
            var rootFolder = Settings.Folders.RootLocation;

            return !string.IsNullOrEmpty(rootFolder) && Directory.Exists(rootFolder);
        }

        /// <summary>
        /// Finishes any database upgrade that was in progress and cleans up failed temp files. It
        /// returns false on failure so that Start can call it again with retry set.
        /// </summary>
        private bool PrepareDatabases(bool retry = false)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool isSuccessful = false;
            try
            {
                // Without a root folder there is nothing to prepare, and true is returned so Start
                // does not retry.
                if (!DoesRootFolderExist())
                {
                    trace.Log("Skipping PrepareDatabases. Sync is not configured.");
                    return true;
                }

                // clean failed files if any.
                if (retry)
                {
                    // On retry, the global database is reset before it is opened again.
                    SFPrimeGlobal.ResetDatabase();
                }

                using (SFDB_Table_Files file_db = new SFDB_Table_Files(false))
                {
                    using (SFDB_Table_Notifications notify_db = new SFDB_Table_Notifications())
                    {
                        // check upgrade - this is deprecated, but may have a need to resume an upgrade in progress.
                        // just in case the upgrade fails, and cannot correctly fail back.
                        if (file_db.isUpgradingDb)
                        {
                            // An upgrade left in progress is completed before the cleanup runs.
                            file_db.FinishUpgrade();
                        }

                        // clean up failed temp files
                        file_db.CleanFailedFiles();
                    }
                }
                isSuccessful = true;
            }
            catch (Exception ex)
            {
                trace.Log("Failed to CleanFailedFiles, with exception: {0}", ex);
                // The first failure only logs. The failure event is published only when the retry
                // fails too.
                if (retry)
                {
                    trace.Error("Database error: Failed to Prepare Databases");
                    PublishEvent(new SyncDatabasePreparationFailedEvent());
                }
            }
            finally
            {
                trace.Exit();
            }
            return isSuccessful;
        }

        /// <summary>
        /// Starts sync engine background tasks.
        /// </summary>
        internal SfResult Start()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Created here instead of in the constructor. It must exist before AddRestoredJob,
            // because starting monitoring subscribes each job's folder id to it.
            this._ensClientWrapper = new EnsClientWrapper(this._sfClientProvider, this._networkMonitor, Obrotro.MeldaRix.ApiV3.MeldaRixApi.Logger, this._ensEventDetector, this);
            this._ensClientWrapper.EventReceived += this.EnsClientWrapper_EventReceived;

            // Event handlers are registered early, so token, status and flush events raised later
            // in Start are handled.
            this.SubscribeToEvents();

            // Set default values ,as VHUB can change these.
            ServicePointManager.DefaultConnectionLimit = AppSettings.Options.DefaultConnectionLimit;
            // Both values are reset on each start from the app options.
            ServicePointManager.Expect100Continue = AppSettings.Options.Expect100Continue;

            // Use the older protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            trace.Log("NetworkAvailability is initializing...");
            // The network handler is attached before the databases and jobs are loaded, so
            // availability changes during startup already pause and unpause sync.
            this._networkMonitor.NetworkAvailabilityChanged += this.NetworkAvailability_Changed;

            // Check our database setup status
            trace.Log("Preparing databases...");

            // At most two attempts; the second one resets the global database first.
            if (!PrepareDatabases())
            {
                PrepareDatabases( retry:true );
            }

            // A PICO_MAINTAIN phase left over from an earlier run is reset to not in progress. The
            // two enum types are compared by their integer values.
            if ((int)Settings.Migration.Phase == (int)MigrationPhase.PICO_MAINTAIN)
            {
                Settings.Migration.Phase = MigrationPhase.MIGRATION_NOT_IN_PROGRESS;
            }

            // Migration runs before the saved jobs are loaded, so those jobs are read after
            // migration has finished.
            if (Settings.Migration.Needed)
            {
                this.PublishEvent(new SyncMigrationStartedEvent());
                MigratorToNewSF.GetInstance(this._eventService).Migrate();
            }

            // Dashboard data is loaded only when sync is configured. AddNewJob loads it later
            // otherwise.
            if (this.DoesRootFolderExist())
            {
                _dashboardDataModelService.LoadDashboardData();                
            }

            // Non-blocking network initialization
            if (!this._networkMonitor.NetworkAvailable)
            {
                // Sync starts paused when the network is down, and NetworkAvailability_Changed
                // unpauses it later.
                this.PublishEvent(new NetworkUnavailableEvent());
                this.InternalPause();
            }

            List<SyncJob> savedJobs =  this.LoadSavedSyncConfig();
            // With no saved jobs the user is marked unconfigured. SetPermissionsOnRootFolders and
            // AddGpoJobs below then skip their work.
            if (savedJobs.Count == 0)
            {
                Settings.User.IsConfigured = false;
                this._eventService.Publish(new SyncUnconfiguredEvent());
            }

            // The temp folder for transfers is chosen before any job is restored and scheduled.
            this.SetupTempFolder();

            this.SetPermissionsOnRootFolders();
            // Restoring starts monitoring and schedules a startup or full sync for each job that
            // loads.
            if (this.AddRestoredJob(savedJobs) != SfResult.Ok)
            {
                trace.Error("Failed to restore all jobs");
            }

            // Adds jobs for policy folder ids that have no job yet. This needs at least one
            // restored job to build its API helper.
            this.AddGpoJobs();

            MeldaRixApi api;
            
            // When sync is configured and online but no API can be obtained, the refresh token is
            // treated as failed. That event reaches HandleRefreshTokenFailedOrCleared.
            if (Settings.User.IsConfigured
                && _networkMonitor.NetworkAvailable
                && !_sfApiProvider.TryGet(ApiUsage.Other, out api))
            {
                this.PublishEvent(new MeldaRixRefreshTokenFailedEvent());
            }

            // The flush timer starts its one-minute cycle here. The cloud check loop that follows
            // is started without being awaited and runs until the service is disposed.
            this._primeDbFlushTimer.Start();
            
            // This doesn't stop the PC from suspending, since that capability isn't available in Obrotro Store
            this.ScheduleCloudCheckLoop();

            trace.Exit();

            // Start always reports Ok. Failures inside it are only published as events or logged.
            return SfResult.Ok;
        }


        /// <summary>
        /// Makes the root, favorites and shared folders read-only and gives the personal folder
        /// full access, but only when sync is configured.
        /// </summary>
        private void SetPermissionsOnRootFolders()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

            if (!Settings.User.IsConfigured)
            {
                trace.Log("Sync not configured, just return");
                trace.Exit();
                return;
            }

            var rootFolders = new List<string>();

            rootFolders.Add(Settings.Folders.RootLocation);
            rootFolders.Add(Settings.Folders.Favorites);
            rootFolders.Add(Settings.Folders.Shared);

            var permissionManager = PermissionManagerFactory.GetPermissionManager(); 

            foreach (string rootFolder in rootFolders)
            {
                // Read-only is applied only to folders that are configured and exist. The personal
                // folder below is not checked for existence.
                if (!string.IsNullOrEmpty(rootFolder) && Directory.Exists(rootFolder))
                {
                    trace.Log("Setting Root Folder permissions to {0}.", rootFolder);
                    permissionManager.SetFolderPermissions(Permissions.ReadOnly, rootFolder);
                }
            }

            string jobFolder = Settings.Folders.Personal;

            if (!string.IsNullOrEmpty(jobFolder))
            {
                trace.Log("Setting Job Folder permissions to {0}.", jobFolder);
                permissionManager.SetFolderPermissions(Permissions.FullAccess, jobFolder);
            }

            trace.Exit();
        }

        /// <summary>
        /// We weant to know when the token is no longer valid.
        /// in that case we can pause sync and wait for the user to take an action
        /// that will revalide the token.
        /// </summary>
        private void SubscribeToEvents()
        {
            // Both a failed refresh and a cleared token go to the same handler. Status changes,
            // token events, pause requests and flush requests each have their own handler.
            _eventService.Subscribe(new List<ISyncEventHandler>()
            {
                new SyncEventHandler<SyncSystemStatusChangeEvent>(HandleSystemStatusChange),
                new SyncEventHandler<MeldaRixRefreshTokenFailedEvent>(HandleRefreshTokenFailedOrCleared),
                new SyncEventHandler<MeldaRixTokenClearedEvent>(HandleRefreshTokenFailedOrCleared),
                new SyncEventHandler<MeldaRixTokenIsSetEvent>(HandleMeldaRixTokenIsSet),
                new SyncEventHandler<MeldaRixTokenIsValidEvent>(HandleMeldaRixTokenIsValid),
                new SyncEventHandler<MeldarixClientUpdatedEvent>(HandleMeldaRixClientUpdated),
                new SyncEventHandler<SyncJobRootFolderNotFoundEvent>(HandleSyncJobRootFolderNotFound),
                new SyncEventHandler<SyncPausedByUserEvent>(HandleSyncPausedByUser),
                new SyncEventHandler<SyncResumedByUserEvent>(HandleSyncResumedByUser),
                new SyncEventHandler<UnpauseEngineNeededEvent>(HandleUnpauseEngineNeeded),
                new SyncEventHandler<ApiTestUrlConfiguredEvent>(HandleApiTestUrlConfiguredEvent),
                new SyncEventHandler<PrimeDbFlushNeededEvent>(HandlePrimeDbFlushNeeded),
            });
        }

        /// <summary>
        /// Under Mono SyncEngine.Start stops the service after the close request, and the host
        /// stops the engine too: a later call waits for the first one and leaves it at that.
        /// </summary>
        internal SfResult Stop()
        {
            lock (this._stopLock)
            {
                return this._disposed ? SfResult.Ok : this.StopOnce();
            }
        }

        /// <summary>
        /// Stops synchronization background tasks and releases resources.
        /// </summary>
        private SfResult StopOnce()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SfResult result = SfResult.Ok;

            try
            {
                // The network monitor is detached and disposed first, so availability changes
                // during shutdown cannot unpause sync.
                trace.Log("Shutting down network availability monitor.");
                this._networkMonitor.NetworkAvailabilityChanged -= this.NetworkAvailability_Changed;
                this._networkMonitor.Dispose();
            }
            catch (Exception ex)
            {
                trace.Error("An exception occurred while trying to remove our network availabily event.");
                trace.Except(ex);
            }

            // The config is disposed only if it was ever created, so shutdown does not open it
            // just to close it.
            if (this._syncConfig.IsValueCreated)
            {
                this._syncConfig.Value.Dispose();
            }

            trace.Log("Pausing all jobs for exit.");

            // Pausing before the flush keeps jobs from starting new work while state is being
            // saved.
            this.InternalPause();

            trace.Log("Saving sync state.");

            // A synchronous flush of prime and dashboard data before the scheduler and monitors
            // stop.
            this.FlushPrimeDb();
                        
            trace.Log("Stopping the {0}", "SyncJobScheduler");

            // The scheduler gets 100 ms to stop. Shutdown goes on if it has not finished by then.
            var stopTask = this._jobScheduler.Stop();

            var stopTimeout = TimeSpan.FromMilliseconds(100);

            if (!stopTask.Wait(stopTimeout))
            {
                trace.Log("{0} did not stop after {1}, proceeding with shutdown", "SyncJobScheduler", stopTimeout);
            }

            trace.Log("Stopping the local file monitors");

            // Ends monitoring for every current job, which detaches and disposes each file monitor
            // and unsubscribes from ENS.
            this.GetJobsSnapshot().ForEach(this.EndSyncJobMonitoring);

            trace.Log("Stopping the {0}", "EnsClientWrapper");

            // Detached before Dispose, so no ENS event reaches the service while the wrapper shuts
            // down.
            this._ensClientWrapper.EventReceived -= this.EnsClientWrapper_EventReceived;
            this._ensClientWrapper.Dispose();

            trace.Log("Stopping SyncUserCapabilitiesManager...");
            this._userCapabilitiesManager.Dispose();

            trace.Log("Stopping {0}", "SurveyProviderWrapper");
            this._surveyProvider.Dispose();

            // The timer is stopped and disposed before any running flush is cancelled.
            this._primeDbFlushTimer.Stop();
            this._primeDbFlushTimer.Dispose();
            this.CancelPrimeDbFlush();

            trace.Log("Stopping the {0} and cancelling in-progress transfers", "TransferQueue");

            // Do not wait: Reverting this for now: Stop orphaned Sync process in IA for some external reason.
            this._transferQueue.CancelAllInProgressTransfers();          

            // The queue's scheduler ends once the cancelled transfers are done, without Stop waiting for them.
            Task.Run(() => this._transferQueue.Dispose());
            
            // Set last. From here on Stop returns Ok at once, the cloud check loop exits after its
            // delay, and FlushPrimeDb does not restart the timer.
            this._disposed = true;

            trace.Exit();

            return result;
        }

        /// <summary>
        /// Ideally this wouuld be delegated response without being inside the status class
        /// but it is not broken out yet since there is some coupling with sfsyncsettings and
        /// considering this method's life span owing to multizone, wanted to keep the footprint
        /// small
        /// </summary>
        /// <param name="syncSystemStatusChangeEvent"></param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void HandleSystemStatusChange(SyncSystemStatusChangeEvent syncSystemStatusChangeEvent)
        {
            // The new status is stored under the status lock before the maintenance check reads
            // it.
            SystemStatus systemStatus = syncSystemStatusChangeEvent.SystemStatus;
            lock (this._lockSyncStatus)
            {
                CurrentSyncStatus = systemStatus;
            }

            // Only the maintenance status triggers recovery handling. Other statuses are just
            // stored.
            if (systemStatus is MeldaRixAccountInMaintenanceMode)
            {
                this.HandleAccountMaintenance();
            }
        }



        /// <summary>
        /// When an account is in maintenance mode, we should not restart sync if the zone is served from the 
        /// CC in maintenance, and we should fail gracefully. We should also avoid flooding the the network with sync calls,
        /// so we should reduce the number of calls towards the maintenance account ZC if not already in the
        /// maintenance mode.
        /// </summary>
        private void HandleAccountMaintenance()
        {            
            var currentMethod = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Checked again, since the status may already have changed by the time this runs.
            if (!(CurrentSyncStatus is MeldaRixAccountInMaintenanceMode))
            {
                return;
            }

            // The first maintenance status makes one recovery attempt right away and then creates
            // the retry timer. Later maintenance events do nothing while the timer exists.
            if (this._recoverFromErrorTimer == null)
            {
                this.TryToRecoverFromAccountMaintenance();

                lock (this._recoverFromErrorTimerLock)
                {
                    // ReSharper disable once CompareNonConstrainedGenericWithNull
                    if (this._recoverFromErrorTimer == null)
                    {
                        // Created under the lock with a check inside it, so two status events
                        // cannot both create a timer. The first interval is 5 minutes, which is
                        // 300,000 ms.
                        this._recoverFromErrorTimer = new System.Timers.Timer();
                        this._recoverFromErrorTimer.Interval =
                            Convert.ToInt64(
                                TimeSpan.FromMinutes(this._recoverFromErrorMinIntervalInMinutes).TotalMilliseconds);
                        this._recoverFromErrorTimer.Elapsed +=
                            (a, b) => { this.RecoverFromAccountMaintanence(); };
                    }
                }

                // Started outside the lock. Its ticks call RecoverFromAccountMaintanence.
                this._recoverFromErrorTimer.Start();
                currentMethod.Log("Sync recoverFromErrorTimer started.");
            }
            currentMethod.Exit();
        }

        /// <summary>
        /// Runs on each timer tick. While the account stays in maintenance it retries and doubles
        /// the interval; once it leaves maintenance it tears the timer down.
        /// </summary>
        private void RecoverFromAccountMaintanence()
        {

            if (this.CurrentSyncStatus is MeldaRixAccountInMaintenanceMode)
            {
                this.TryToRecoverFromAccountMaintenance();

                lock (this._recoverFromErrorTimerLock)
                {
                    if (this._recoverFromErrorTimer != null)
                    {
                        // The interval doubles on each tick, capped at 60 minutes: 300,000 ms,
                        // then 600,000, then on up to a cap of 3,600,000.
                        this._recoverFromErrorTimer.Interval =
                            Math.Min(this._recoverFromErrorTimer.Interval*2,
                                Convert.ToInt64(
                                    TimeSpan.FromMinutes(this._recoverFromErrorMaxIntervalInMinutes).TotalMilliseconds));
                    }
                }
            }
            else
            {
                lock (this._recoverFromErrorTimerLock)
                {
                    if (this._recoverFromErrorTimer != null)
                    {
                        // Disposed and set to null, so the next maintenance status starts again
                        // with a fresh timer at the 5-minute interval.
                        this._recoverFromErrorTimer.Dispose();
                        this._recoverFromErrorTimer = null;
                    }
                }
            }
            
        }

        private void TryToRecoverFromAccountMaintenance()
        {
            var currentMethod = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Each attempt publishes the recovery event and then lifts the internal pause.
                this.PublishEvent(new RecoverFromAccountMaintenanceEvent());

                this.InternalUnpause();
            }
            finally
            {
                currentMethod.Exit();
            }
        }

        private void HandleRefreshTokenFailedOrCleared(ISyncEvent syncEvent)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Token events are ignored when sync is not configured or the network is down.
            if (!Settings.User.IsConfigured || this._networkMonitor.NetworkAvailable == false)
            {
                return;
            }

            // The snapshot is taken only so IsRemoteWipePending can skip the server call when
            // there are no jobs.
            List<SyncJob> jobs = this.GetJobsSnapshot();

            // Check whether remote wipe pending or not.
            if(IsRemoteWipePending(jobs) == true)
            {
                // Raise status event for remote wipe/logout message.
                this._eventService.Publish(new SyncRemoteWipingEvent());
            }
            else
            {
                // Raise status event for user authentication failure.
                this._eventService.Publish(new MeldaRixUserAuthenticationFailureEvent());
                // Sync pauses only for an authentication failure, not for a pending remote wipe.
                this.InternalPause();
            }
            trace.Exit();
        }

        /// <summary>
        /// Checks is remote wipe command is pending or not.
        /// </summary>
        /// <returns>Is remote wipe pending or not</returns>
        private bool IsRemoteWipePending(List<SyncJob> jobs)
        {
            // With no jobs, the method answers false without calling the server.
            if (jobs == null || jobs.Count == 0)
            {
                return false;
            }

            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            string deviceId = Settings.Device.ID;

            var api = new RestV3Wrapper(_sfApiProvider, string.Empty, new ApiUsage() { Reason = SyncReason.ClientApiCheckWipe });
            // Asks the server for wipe tokens for this device. The two empty arguments are passed
            // as they stand.
            List<string> wipeTokens = api.CheckWipe(string.Empty, string.Empty, deviceId);
            bool wipeTokensFound = wipeTokens.Count > 0;
            if (wipeTokensFound)
            {
                trace.Log("Remote wipe pending for device.");
                // The first token is stored. FinishRemoteWipe later treats a non-empty token as
                // meaning a wipe is still to be completed.
                Settings.Device.WipeToken = wipeTokens[0];
            }

            trace.Exit();
            return wipeTokensFound;
        }

        private void HandleMeldaRixTokenIsSet(MeldaRixTokenIsSetEvent meldaRixTokenIsSetEvent)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // A newly set token publishes the authenticated event and then lifts the internal
            // pause.
            this._eventService.Publish(new MeldaRixUserAuthenticatedEvent());
            this.InternalUnpause();
            trace.Exit();
        }

        private void HandleMeldaRixTokenIsValid(MeldaRixTokenIsValidEvent meldaRixTokenIsValidEvent)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // A valid token lifts the internal pause. The user's own pause is unaffected.
            this.InternalUnpause();
            trace.Exit();
        }

        private void HandleMeldaRixClientUpdated(MeldarixClientUpdatedEvent meldaRixClientUpdatedEvent)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // An updated client also lifts the internal pause.
            this.InternalUnpause();
            trace.Exit();
        }

        private void HandleSyncPausedByUser(SyncPausedByUserEvent syncPausedByUserEvent)
        {
            // Routed through UserPause, so a pause from an event and a pause from a direct call
            // behave the same way.
            this.UserPause();
        }

        private void HandleSyncResumedByUser(SyncResumedByUserEvent syncResumedByUserEvent)
        {
            // Routed through UserUnpause, which schedules a resume sync only if nothing else keeps
            // sync paused.
            this.UserUnpause();
        }

        private void HandleUnpauseEngineNeeded(UnpauseEngineNeededEvent unpauseEngineNeededEvent)
        {
            // Lifts only the internal pause.
            this.InternalUnpause();
        }

        /// <summary>
        /// When firstjob deletion operation cannot find job Root folder, this delegate will be called.
        /// this possibly happens when , job root folder is getting deleting by other means.
        /// This removes the job and try to move source folder to recycle bin. 
        /// If move to recycle bin failed, attempt hard  deletion.
        /// </summary>
        /// <param name="syncEvent">Event containing jobid and its path</param>
        private void HandleSyncJobRootFolderNotFound(SyncJobRootFolderNotFoundEvent syncEvent)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SyncJob ssyncAtStartJob;
            string strLocalFolder;

            // For the event, get the Job from event and obtain local folder path
            try
            {
                // The result code is not checked. A null job is what signals that the id was not
                // found.
                GetJobById((int)syncEvent.JobId, out ssyncAtStartJob);
                if (ssyncAtStartJob == null)
                {
                    throw new Exception("Unable to find job");
                }
            }
            catch (Exception ex)
            {
                trace.Error($"Failed to find Job ID = {syncEvent.JobId} {ex.Message}");
                trace.Exit();

                return;
            }

            // The path is captured before RemoveJob, which trims the trailing separator on the job
            // itself.
            strLocalFolder = ssyncAtStartJob.LocalFolderPath;
            // The job is removed before its folder is touched, so monitoring and sync for it stop
            // first.
            RemoveJob((int)syncEvent.JobId);

            // Get the source folder path to move the folder.
            string sourceFolder;
            try
            {
                // The parent folder is what needs delete permission. A root path has no parent,
                // and the move is skipped.
                sourceFolder = Path.GetDirectoryName(strLocalFolder);
            }
            catch (Exception)
            {
                sourceFolder = null;
            }

            if (!string.IsNullOrEmpty(sourceFolder))
            {
                bool success = false;
                var permissionManager = PermissionManagerFactory.GetPermissionManager();

                try
                {
                    // allow a temporary access to the source folder, if needed for moving this back to the recycle bin
                    using (permissionManager.GuaranteeFolderPermissions(Permissions.DeleteChild, sourceFolder, restoreAlways: true ))
                    { 
                        //set a temporary write access to the local folder, if needed, when moving to the recycle bin
                        permissionManager.SetFolderPermissions(Permissions.DeleteChild, strLocalFolder);
                        // The local folder is given delete permission and then moved to the
                        // recycle bin, or deleted if that fails. The parent's permissions are
                        // restored when the using block ends.
                        var result = _shell.MoveFileToRecycleBinOrDelete(strLocalFolder, true);
                        success = (result == SfResult.Ok);
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
                finally
                {
                    // Both an exception and a non-Ok result are logged here as a failed move.
                    if (!success)
                    {
                        trace.Error($"Failed to move folder {strLocalFolder} to recycling bin failed for Job id {syncEvent.JobId}");
                    }
                }
            }
            trace.Exit();
        }

        private void HandleApiTestUrlConfiguredEvent(ApiTestUrlConfiguredEvent apiTestUrlConfiguredEvent)
        {
            // A newly configured API test URL triggers a fresh network check, which may raise an
            // availability change.
            this._networkMonitor.CheckNetwork();
        }

        private void HandlePrimeDbFlushNeeded(PrimeDbFlushNeededEvent flushPrimeDbBeforeShutdownevent)
        {
            // Runs a flush straight away, outside the timer cycle.
            this.FlushPrimeDb();
        }

        internal void SetJobFileName(SyncJob job, string fileName)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The file name is stored on the job and saved to the config at once.
            job.FileName = fileName;
            this.SaveSyncConfig(job);
            trace.Exit();
        }

        internal void JobRenamed(SyncJob job, string oldPath, string newFileName)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The config is saved first, so the new path is persisted even if the steps below
            // fail.
            this.SaveSyncConfig(job);

            // The old monitor watches the old path, so it is ended before the job is re-added
            // under its new path.
            this.EndSyncJobMonitoring(job);
            lock (_lock)
            {
                // Removing and re-adding lets the collection's path lookups use the job's updated
                // path.
                if (!_jobs.Remove(job))
                {
                    trace.Error($"Failed to remove job {job} this is very bad see SFSYN-3256");
                }

                // A job path that still equals the old path is only logged, and the job is
                // re-added anyway.
                if (job.LocalFolderPath.LocalPathsEqual(oldPath))
                {
                    trace.Error($"Job path not updated in rename {job} see SFSYN-3256 for consequences");
                }        

                _jobs.Add(job);
            }
            // A new monitor is created for the job's current path.
            this.BeginSyncJobMonitoring(job);

            // Overlay states kept under the old path are moved to the new name.
            job.Overlays.Rename(oldPath, newFileName);

            trace.Exit();
        }

        /// <summary>
        /// Reads the saved jobs from the config, waits for encrypted drives when the policy asks
        /// for it, recreates any missing job folders, and loads each job's prime storage and
        /// overlays. Jobs whose folder cannot be created are dropped from both the list and the
        /// config.
        /// </summary>
        private List<SyncJob> LoadSavedSyncConfig()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (!DoesRootFolderExist())
            {
                trace.Log(FunctionTraceLevel.Info, "Skipping RestoreSavedSyncConfig. Sync is not configured.");
                return new List<SyncJob>();
            }

            var checkFolderReady = false;
            // The encrypted-drive wait applies only outside Mono, and only when the policy enables
            // it.
            if (!SFSUtils.IsMono)
            {
                checkFolderReady = Settings.Policy.DetectVirtualEncryptedDisk;
            }

            // A config that failed to open yields an empty list, which Start treats as
            // unconfigured.
            List<SyncJob> jobs = _syncConfig.Value != null ? _syncConfig.Value.GetAllJobs() : new List<SyncJob>();

            using (SFPrimeDatabase db = new SFPrimeDatabase(false))
            {
                // build a loader for prime db
                PrimeDbPersistLoader loader = new PrimeDbPersistLoader(db);
                // The loop runs over a copy, because jobs whose folder cannot be created are
                // removed from the list inside it.
                foreach (SyncJob job in jobs.ToList())
                {
                    var isSyncRootFolderNotFound = false;

                    if (checkFolderReady)
                    {
                        trace.Log("Check if SyncJob's local sync folder '{0}' is configured on encrypted volume.", job.LocalFolderPath);

                        var driveLetterReady = false;
                        var driveLetter = Path.GetPathRoot(job.LocalFolderPath);

                        // Polls until the drive reports ready, sleeping for the configured
                        // interval between checks. The thread running Start stays blocked until
                        // then.
                        while (!driveLetterReady)
                        {
                            DriveInfo di = new DriveInfo(driveLetter);
                            if (di.IsReady)
                            {
                                driveLetterReady = true;
                            }
                            else
                            {
                                var interval = AppSettings.Options.EncryptedDriveRetryInterval;
                                trace.Log("Drive letter {0} not found or is ready.  Wait for few seconds before trying to check again.", driveLetter);
                                // wait for EncryptedDriveRetryInterval and try again.
                                Thread.Sleep(interval);
                            }
                        }
                    }
                    try
                    {
                        // A missing job folder is recreated and given full access.
                        var di = new DirectoryInfo(job.LocalFolderPath);

                        if (!di.Exists)
                        {
                            di.Create();
                            PermissionManagerFactory.GetPermissionManager().SetFolderPermissions(Permissions.FullAccess, di.FullName);
                        }
                    }
                    catch (Exception e)
                    {
                        trace.Error("LocalFolderPath does not exist and failed to create.");
                        trace.Except(e);
                        isSyncRootFolderNotFound = true;
                    }

                    // A folder that cannot be created drops the job from the list and removes its
                    // saved config.
                    if (isSyncRootFolderNotFound)
                    {
                        jobs.Remove(job);
                        RemoveSyncConfig(job.Id);
                    }
                    else
                    {
                        // Prime storage is loaded through one shared loader over the already open
                        // global database. Overlays start with no initial state, and the job gets
                        // the shared pause controller.
                        job.PrimeStorage = this.LoadPrimeStorage(job, db, loader);
                        job.Overlays = new StateKeeper2(job.LocalFolderPath, _shell, null);
                        job.PauseController = this._jobPauseController;
                    }
                }
            }

            trace.Exit();

            return jobs;
        }

        /// <summary>
        /// Loads the prime storage from the database
        /// </summary>
        /// <param name="job"></param>
        /// <param name="db"></param>
        /// <param name="loader"></param>
        /// <returns></returns>
        private PrimeStorageRoot LoadPrimeStorage(SyncJob job, SFPrimeDatabase db, PersistLoader loader)
        {
            // Looks up or inserts the job's root in the global database, subscribes to flush state
            // changes, and loads the stored tree. It also assigns the result to the job, which the
            // caller then repeats.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Select-or-insert, so a job whose root row is missing still gets storage instead
                // of failing.
                ulong rootUid = db.SelectOrInsertRootFolder(job.FolderId, job.LocalFolderPath);

                PrimeStorageRoot primeStorage = new PrimeStorageRoot(job.LocalFolderPath, rootUid);
                // Subscribed before Load, so flush state changes raised during loading are
                // published too.
                primeStorage.FlushStateChanged += this.OnFlushStateChanged;
                primeStorage.Load(loader);
                job.PrimeStorage = primeStorage;
                return primeStorage;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Creates a new prime storage root for the job.
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        private PrimeStorageRoot CreatePrimeStorage(SyncJob job)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // A running flush is cancelled before the global database is opened to insert the
                // new root.
                this.CancelPrimeDbFlush();

                using (SFPrimeDatabase db = new SFPrimeDatabase(false))
                {
                    // Always inserts a new root row, unlike LoadPrimeStorage, which reuses an
                    // existing one.
                    ulong rootUID = db.InsertNewRootFolder(job.FolderId, job.LocalFolderPath);
                    PrimeStorageRoot primeStorage = new PrimeStorageRoot(job.LocalFolderPath, rootUID);
                    primeStorage.FlushStateChanged += this.OnFlushStateChanged;
                    primeStorage.Load(new PrimeDbPersistLoader(db));
                    return primeStorage;
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Called when the PrimeStorageRoot indicates its flushing state has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFlushStateChanged(object sender, PrimeFlushStateArgs e)
        {
            // Republished as a pending action event for the root, carrying whether a flush is
            // expected.
            this.PublishEvent(new PendingActionEvent(e.RootUid, e.FlushExpected));
        }

        /// <summary>
        /// Saves the sync configuration.
        /// </summary>
        /// <param name="job">The job.</param>
        private void SaveSyncConfig(SyncJob job)
        {
            // A null config, meaning it failed to open, skips the save silently.
            if (_syncConfig.Value != null)
            {
                lock (_syncConfig)
                {
                    // The indexer keyed by job id stores the job. The lock on the Lazy object
                    // serializes concurrent saves.
                    _syncConfig.Value[job.Id] = job;
                }
            }
        }

        /// <summary>
        /// Removes the sync configuration associated with the given job ID.
        /// </summary>
        /// <param name="jobId">The job ID.</param>
        private void RemoveSyncConfig(uint jobId)
        {
            if (_syncConfig.Value != null)
            {
                lock (_syncConfig)
                {
                    // Assigning null under the id removes that job's saved entry.
                    _syncConfig.Value[jobId] = null;
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of all the jobs.
        /// </summary>
        /// <returns></returns>
        private List<SyncJob> GetJobsSnapshot()
        {
            List<SyncJob> jobs;
            lock (this._lock)
            {
                // A copy made under the lock. Callers can enumerate it freely while jobs are being
                // added or removed.
                jobs = _jobs.ToList();
            }

            return jobs;
        }

        /// <summary>
        /// Called when the user has completed their survey
        /// </summary>
        /// <returns>SfError</returns>
        public SfResult NotifySurveyCompleted()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Failures are caught and traced, then reported with the NewShareFail code.
                this._surveyProvider.SetSurveyCompleted();
                return SfResult.Ok;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                return SfResult.NewShareFail;
            }
            finally
            {
                trace.Exit();
            }            
        }

        /// <summary>
        /// Called when the user opts out of the survey
        /// </summary>
        /// <returns>SfError</returns>
        public SfResult NotifySurveyOptedOut()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                this._surveyProvider.SetSurveyOptedOut();
                return SfResult.Ok;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                return SfResult.NewShareFail;
            }
            finally
            {
                trace.Exit();
            }
        }

        public void SendMoveItemFailedNotification(string filePath)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                trace.Log("Notifying UI to handle move natively and/or perform conflict resolution");
                // The UI receives the path and handles the move or conflict itself.
                PublishEvent(new MoveItemEvent { FilePath = filePath });
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Moves a file to the MeldaRix folder
        /// </summary>
        /// <param name="path">The path of the file to be moved.</param>
        public SfResult MoveToMeldaRix(string path)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The destination is the personal folder, keeping the original file name.
                var newpath = Path.Combine(Settings.Folders.Personal, Path.GetFileName(path));

                trace.Log("Moving " + path + " to MeldaRix folder");

                // Under Mono the file is not moved here. The UI is notified instead and the result
                // is still Ok.
                if (CommonUtils.IsMono)
                {
                    this.SendMoveItemFailedNotification(path);
                }
                else
                {  
                    // File.Move throws when the destination already exists. That is caught and
                    // reported as MoveToMeldaRixFail.
                    File.Move(path, newpath);
                }

                return SfResult.Ok;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                return SfResult.MoveToMeldaRixFail;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Gets the prime storage that conrresponds with the local path specified.
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="primeStorage"></param>
        /// <returns></returns>
        internal SfResult GetPrimeStorage(string localPath, out PrimeStorageRoot primeStorage)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                SyncJob job;
                // Passes the caller's path to GetJobForPath unmapped. A path no job covers gives a
                // null storage and that lookup's result.
                SfResult result = this.GetJobForPath(localPath, out job);

                if (result != SfResult.Ok)
                {
                    primeStorage = null;
                    return result;
                }
                primeStorage = job.PrimeStorage;
                return SfResult.Ok;
            }
            finally
            {
                trace.Exit();
            }
        }

        public SfResult GetDashboardDataModel(out DataModel dashboardData)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
            try
            {
                dashboardData = null;
                // Data is handed out only once the service reports it ready. Otherwise
                // dashboardData stays null.
                if (this._dashboardDataModelService.IsDashboardDataReady)
                {
                    dashboardData = this._dashboardDataModelService.DashboardData;
                }
            }
            finally
            {
                trace.Exit();
            }

            // Missing data publishes an unconfigured event when sync is not configured, or an
            // initializing event when it is, and returns ComponentNotAvailable.
            if (dashboardData == null)
            {
                if (!Settings.User.IsConfigured)
                {
                    this.PublishEvent(new SyncUnconfiguredEvent());
                }
                else
                {
                    this.PublishEvent(new SyncDashboardDataInitializingEvent());
                }

                return SfResult.ComponentNotAvailable;
            }

            return SfResult.Ok;
        }

        public SfResult GetLocalizedErrorString(FileErrorCode error, out string localizedText)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            localizedText = "";
            try
            {
                // The enum value's name is the resource key. An undefined value gives a null name,
                // which GetLocalizedString reports as InvalidError.
                string resourceCode = Enum.GetName(typeof(FileErrorCode), error);
                return this.GetLocalizedString(resourceCode, out localizedText);
            }
            catch (Exception ex)
            {
                trace.Error("Exception trying to get localized string for FileErrorCode {0} from Resources: ", error);
                trace.Except(ex);
                return SfResult.InvalidError;
            }
            finally
            {
                trace.Exit();
            }
        }

        public SfResult GetLocalizedNotificationString(NotificationCode notification, out string localizedText)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            localizedText = "";
            try
            {
                // The same name-as-key lookup as GetLocalizedErrorString, applied to notification
                // codes.
                string resourceCode = Enum.GetName(typeof(NotificationCode), notification);
                return this.GetLocalizedString(resourceCode, out localizedText);
            }
            catch (Exception ex)
            {
                trace.Error("Exception trying to get localized string for NotificationCode {0} from Resources: ", notification);
                trace.Except(ex);
                return SfResult.InvalidError;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Gets a localized string from Resources.
        /// </summary>
        /// <param name="resourceCode">The name of the resource string.</param>
        /// <param name="localizedText">The localized equivalent of the resource string.</param>
        /// <returns>SfError indicating success or failure.</returns>
        private SfResult GetLocalizedString(string resourceCode, out string localizedText)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            localizedText = "";
            try
            {
                if (!string.IsNullOrEmpty(resourceCode))
                {
                    // Resolved for the current UI culture. A null key skips the lookup and leaves
                    // the text empty.
                    localizedText = Resources.ResourceManager.GetString(resourceCode, System.Globalization.CultureInfo.CurrentUICulture);
                }

                // A key that is missing or maps to an empty string returns InvalidError, and the
                // text stays empty.
                if (string.IsNullOrEmpty(localizedText))
                {
                    trace.Error("ResourceCode {0} was not found among Resources", resourceCode);
                    return SfResult.InvalidError;
                }
                else
                {
                    return SfResult.Ok;
                }
            }
            catch (Exception ex)
            {
                trace.Error("Exception trying to get localized string for resourceCode {0} from Resources: ", resourceCode);
                trace.Except(ex);
                return SfResult.InvalidError;
            }
            finally
            {
                trace.Exit();
            }
        }

        public bool NetworkIsAvailable()
        {
            return _networkMonitor.NetworkAvailable;
        }


        /// <summary>
        /// Add new jobs if any for GPO folders that do not have jobs associated (these can appear if
        /// the GPO changes between launches)
        /// </summary>
        private void AddGpoJobs()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Policy folders are checked only when sync is configured.
            if (!Settings.User.IsConfigured)
            {
                trace.Exit("Sync is not configured, skipping GPO Folder check");
                return;
            }

            //Get the list of shared folders from GPO
            var sharedFolderIds = Settings.Policy.FolderIds;

            if (sharedFolderIds == null)
            {
                trace.Exit("There are no FolderIds in the GPO");
                return;
            }

            var jobs = GetJobsSnapshot();

            // At least one job is needed, because the API helper below is built from the first
            // job.
            if (jobs.Count == 0)
            {
                trace.Exit("Sync has no current jobs, skipping GPO Folder check");
                return;
            }

            //find currently existing shared JOBs
            var existingSharedJobIds = jobs.Where(j => j.RootFolderType == RootFolderType.FavoritesParentFolder).Select(j => j.FolderId).ToArray();

            //filter out GPO folders for which there is no corresponding JOB
            var folderIdsToAdd = sharedFolderIds.Where(fid => !existingSharedJobIds.Contains(fid)).ToArray();

            // Nothing more is done when every policy folder id already has a favorites-parent job.
            if (!folderIdsToAdd.Any())
            {
                trace.Exit("All the GPO Folders have jobs defined");
                return;
            }

            //Gets the folders colection object
            try
            {
                // The helper is bound to the first job and uses the error retry handlers, unlike
                // the IPC helpers elsewhere in this class.
                APIHelper helper = GetApiHelper(jobs[0], ApiUsage.IPC, false);

                // Temporarily grant write permissions to the shared folder.

                var permissionManager = PermissionManagerFactory.GetPermissionManager();
                // Delete permission on the shared folder is granted for the whole loop and
                // restored when the using block ends.
                using (permissionManager.GuaranteeFolderPermissions(Permissions.DeleteChild, Settings.Folders.Shared, restoreAlways: true))
                {
                    foreach (var folderId in folderIdsToAdd)
                    {

                        // Folder info is fetched per id. A failed fetch logs the error and moves
                        // on to the next id.
                        DirectoryEntry4 gpoFolder = helper.API.GetItemInfo(folderId);

                        if (!helper.Success)
                        {
                            trace.Error($"Failed to get item information for folder id {folderId}: {helper.ErrorMessage}({helper.ErrorCode})");
                            continue;
                        }

                        // The new job's local path is the shared folder joined with the remote
                        // folder's file name.
                        var newJob = new SyncJob
                         {
                             FolderId = folderId,
                             RootFolderType = RootFolderType.FavoritesParentFolder,
                             LocalFolderPath = Path.Combine(Settings.Folders.Shared, gpoFolder.FileName)
                         };

                        int jobId;
                        // Each add goes through AddNewJob, so the new job is monitored, scanned
                        // and saved like any other.
                        var result = this.AddNewJob(newJob, out jobId);

                        if (result != SfResult.Ok)
                        {
                            trace.Error($"Failed to add job folder id {folderId}: {result}");
                        }

                        // Full access is set on the job's folder after the add attempt, whatever
                        // its result.
                        permissionManager.SetFolderPermissions(Permissions.FullAccess, newJob.LocalFolderPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so the policy folders after it are not added in this
                // run.
                trace.Except(ex);
                return;
            }
            finally
            {
                trace.Exit();
            }


        }

        internal void PublishEvent<T>(T eventToPublish) where T : ISyncEvent
        {
            _eventService.Publish(eventToPublish);
        }

        private void CancelPrimeDbFlush()
        {
            try
            {
                // Cancels only the flush currently running, if there is one.
                this._primeDbFlushCancellationSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // cancellation source has already been disposed - thats ok we can ignore this
            }
        }

        private void FlushPrimeDb()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed);
            // A new source for each run, placed in the field so CancelPrimeDbFlush can reach this
            // run.
            var cancellationSource = new CancellationTokenSource();
            this._primeDbFlushCancellationSource = cancellationSource;

            try
            {
                List<SyncJob> allJobs = GetJobsSnapshot();

                // With no jobs the method returns early. The finally block still restarts the
                // timer.
                if (allJobs.Count == 0)
                {
                    return;
                }

                var cancel = cancellationSource.Token;

                trace.Log(FunctionTraceLevel.Debug, "Opening global prime db");

                // One global database connection and one writer are shared by all jobs in this
                // run.
                using (SFPrimeDatabase globalPrimeDb = new SFPrimeDatabase(false))
                {
                    trace.Log(FunctionTraceLevel.Debug, "Writing job prime data");

                    PrimeDbPersistWriter persistWriter = new PrimeDbPersistWriter(globalPrimeDb);
                    foreach (SyncJob job in allJobs)
                    {
                        // Cancel flushing if requested
                        if (cancel.IsCancellationRequested)
                        {
                            // Cancellation stops at the next job boundary and also skips the
                            // dashboard flush.
                            return;
                        }

                        try
                        {
                            trace.Log($"Writing prime data for {job}");
                            // A job without prime storage is skipped. Each job's failure is logged
                            // and the loop moves on to the next job.
                            job.PrimeStorage?.Flush(persistWriter, cancel);
                            trace.Log(FunctionTraceLevel.Debug, $"Writing prime data succeeded for {job}");
                        }
                        catch (Exception ex)
                        {
                            trace.Error($"Failed to write prime data for {job}");
                            trace.Except(ex);
                        }
                    }
                }

                trace.Log(FunctionTraceLevel.Debug, "Done writing prime data");

                trace.Log("Writing dashboard data");

                // Dashboard data is written only after the prime data of every job.
                this._dashboardDataModelService.FlushDashboardData();

                trace.Log("Done writing dashboard data");
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                // The field is cleared before the source is disposed, so CancelPrimeDbFlush is
                // less likely to reach a disposed source.
                this._primeDbFlushCancellationSource = null;
                cancellationSource.Dispose();

                // The one-shot timer is rearmed, so the next flush starts about a minute after
                // this one ends.
                if (!this._disposed)
                {
                    this._primeDbFlushTimer.Start();
                }

                trace.Exit();
            }
        }

        /// <summary>
        /// Returns the job folder type given a local file system path
        /// </summary>
        /// <param name="localPath"></param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedParameter.Global")]
        public RootFolderType GetJobFolderTypeFromPath(string localPath) { return SyncJob.GetRootFolderTypeFromPath(localPath); }

        #region Temp api to be replaced to Chunk Size on Settings

        /// <summary>
        /// Chooses the temp folder for transfers. The system temp path is the default. When the
        /// sync root is on a different volume, a hidden transfers folder at that volume's root is
        /// used instead, and it is emptied if it already exists.
        /// </summary>
        public void SetupTempFolder()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

            // Under Mono the temp folder setting is left as it is.
            if (CommonUtils.IsMono)
            {
                return;
            }

            string defaultTemp = Path.GetTempPath();
            //candidate temp folder is one within configured sync directory
            //let us first check if the configuration is present
            Settings.Folders.TempFolder = defaultTemp;
            string rootLocation = Settings.Folders.RootLocation;

            //if sync directory is not configured, return as we are using the system directory
            if (string.IsNullOrEmpty(rootLocation))
            {               
                return;
            }

            //if candidate is not on same directory as system temp is not a candidate
            string pathRoot = Path.GetPathRoot(rootLocation);
            string tempRoot = Path.GetPathRoot(defaultTemp);
            // Only a root on a different volume from the system temp gets its own folder. For a
            // root on D:\ and a temp on C:\, the candidate is a transfers folder inside a hidden
            // folder at D:\.
            if (pathRoot != tempRoot)
            {
                string candidateTemp = Path.Combine(pathRoot, ".meldaRix", "transfers");
                // An existing folder is reused, but files left over from earlier runs are deleted
                // first.
                if (Directory.Exists(candidateTemp))
                {
                    //reuse this directory, but cleanout files left previously
                    Utils.SFSUtils.DeleteFolderContents(candidateTemp);
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(candidateTemp);
                        // The hidden attribute goes on the parent folder of the transfers folder,
                        // not on the transfers folder itself.
                        DirectoryInfo dirInfo = new DirectoryInfo(Path.GetDirectoryName(candidateTemp));
                        dirInfo.Attributes |= FileAttributes.Hidden;
                    }
                    catch(Exception ex)
                    {
                        // When creation fails, the candidate is cleared, so the system temp
                        // setting stays in effect.
                        candidateTemp = null;
                        trace.Except(ex);
                    }
                }

                // The setting switches to the candidate only when it exists or was created.
                if (!string.IsNullOrEmpty(candidateTemp))
                {
                   Settings.Folders.TempFolder = candidateTemp;
                }
                    trace.Exit();
            }
        }
        #endregion
    }
}
