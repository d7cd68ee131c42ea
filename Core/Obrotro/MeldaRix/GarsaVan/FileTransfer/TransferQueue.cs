using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Extensions;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Capacity;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.Services;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyncCommon.Events.Models.Telemetry;
using System.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer
{
    internal class TransferQueue: IDisposable
    {
        /// <summary>
        /// The scheduler also wakes on this timeout, so a missed signal delays scheduling by at
        /// most one minute.
        /// </summary>
        private static readonly TimeSpan SCHEDULER_WAIT_TIMEOUT = new TimeSpan(0, 1, 0);
        private static readonly TimeSpan DISPOSE_SPIN_TIMER = new TimeSpan(0, 0, 1);

        public static readonly int MAX_RETRY_COUNT = 3;

        /// <summary>
        /// Starts signalled so the scheduler runs one pass immediately after construction instead
        /// of waiting for the first enqueue or the one-minute timeout.
        /// </summary>
        private readonly AutoResetEvent signal = new AutoResetEvent(initialState: true);
        private readonly object queueLock = new object();

        private volatile bool paused = false, disposed = false;

        private readonly PendingCollection pending = new PendingCollection();
        private readonly InProgressCollection inProgress = new InProgressCollection();
        private int maxConcurrentTransfers;
        private ISyncEventPublisher _eventPublisher;
        private TempFileCleaner _tempFileCleaner = new TempFileCleaner();

        public ITempFileCleaner TempFileCleaner { get { return _tempFileCleaner; } }

        private IMeldaRixApiProvider _sfApiProvider;

        private SyncUserCapabilitiesManager _userCapabilitiesManager;
        private SyncEngineService _syncEngineService;
        private FileProgressAll _fileProgress;
        private UnderConstructionCollection _underConstruction;
        private IFileFormatValidator _fileFormatValidator;

        private class SchedulerStatus
        {
            public int InProgressBeforeSchedule { get; set; }
            public int PendingBeforeSchedule { get; set; }
            public int TransfersToStart { get; set; }

            public int InProgressAfterSchedule
            {
                get
                {
                    return this.InProgressBeforeSchedule + this.TransfersToStart;
                }
            }

            public int PendingAfterSchedule
            {
                get
                {
                    return this.PendingBeforeSchedule - this.TransfersToStart;
                }
            }

            public int TotalInQueue
            {
                get
                {
                    return this.InProgressBeforeSchedule + this.PendingBeforeSchedule;
                }
            }
        }

        public TransferQueue(int maxConcurrentTransfers, ISyncEventPublisher publisher, IMeldaRixApiProvider sfApiProvider,
            SyncUserCapabilitiesManager userCapabilitiesManager, SyncEngineService syncEngineService, FileProgressAll fileProgress, UnderConstructionCollection underConstruction)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // A limit below one is raised to one so the scheduler can always start at least
                // one transfer.
                this.maxConcurrentTransfers = Math.Max(maxConcurrentTransfers, 1);
                this._eventPublisher = publisher;
                this._sfApiProvider = sfApiProvider;
                this._userCapabilitiesManager = userCapabilitiesManager;
                this._syncEngineService = syncEngineService;
                this._fileProgress = fileProgress;
                this._underConstruction = underConstruction;
                this._fileFormatValidator = new NoFileFormatValidator();

                Task.Factory.StartNew(this.SchedulerLoop).IgnoreExceptions(trace);
            }
            finally
            {
                trace.Exit();
            }
        }

        private void SchedulerLoop()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
            try
            {
                SchedulerStatus lastStatus = null;
                SchedulerStatus status = null;

                while (true)
                {
                    try
                    {
                        // Wait for new transfers
                        if (signal.WaitOne(SCHEDULER_WAIT_TIMEOUT))
                        {
                            trace.Log(FunctionTraceLevel.Info, "Scheduler received signal");
                        }
                        else
                        {
                            // Timeout; run anyway
                            trace.Log(FunctionTraceLevel.Verbose, "Running scheduler on timer");
                        }

                        // Bail if we're done
                        if (disposed) return;
                        // While paused nothing new is scheduled and status is not updated, but
                        // transfers already running continue and still signal on completion.
                        if (paused)
                        {
                            trace.Log(FunctionTraceLevel.Verbose, "Scheduler in paused state; waiting for next signal");
                            continue;
                        }

                        // Get last status info
                        lastStatus = status;

                        // Schedule pending transfers
                        status = Schedule();

                        // Log and notify UI of queue activation/deactivation
                        ReportSchedulerStatus(lastStatus, status);
                    }
                    catch (Exception ex)
                    {
                        // Bail if we're done
                        if (disposed) return;

                        trace.Error("Exception on scheduler thread; continuing");
                        trace.Except(ex);
                    }
                }
            }
            finally
            {
                trace.Log("Scheduler disposed; exiting");
                // The scheduler thread owns the signal and disposes it on exit; Dispose only sets
                // it.
                this.signal.Dispose();
                trace.Exit();
            }
        }

        /// <summary>
        /// Computes the current consumed capacity of the queue.
        /// This means examining the in progress transfers and adding each one's capacity usage
        /// to a set of ICapacity objects.
        /// </summary>
        /// <returns>set of ICapacity objects, representing the capacity consumption captured at the time of the call</returns>
        private List<ICapacity> CurrentCapacity()
        {
            lock (this.queueLock)
            {
                // Capacities are rebuilt from the in-progress set on each pass, so changing
                // maxConcurrentTransfers takes effect on the next scheduling pass.
                List<ICapacity> cs = new List<ICapacity>()
                {
                    new TotalCapacity(this.maxConcurrentTransfers),
                    new ZoneCapacity(this.maxConcurrentTransfers),
                    new ConcurrentRequestsCapacity(this.maxConcurrentTransfers)
                };

                foreach (ICapacity cap in cs)
                {
                    foreach (Transfer transfer in this.inProgress.Transfers)
                    {
                        cap.Add(transfer);
                    }
                }

                return cs;
            }
        }

        /// <summary>
        /// Moves eligible pending transfers into progress as long as they fit in the queue's
        /// remaining capacity, then dispatches them to the thread pool.
        /// </summary>
        /// <returns>Indication of change (or lack thereof) to queue state</returns>
        private SchedulerStatus Schedule()
        {
            // Current set of transfers being started or retried
            List<Transfer> toStart = new List<Transfer>();
            // Scheduler state
            SchedulerStatus status = new SchedulerStatus();

            lock (this.queueLock)
            {
                status.InProgressBeforeSchedule = this.inProgress.Count;
                status.PendingBeforeSchedule = this.pending.Count;

                List<ICapacity> capacities = CurrentCapacity();

                // Check each eligible batch in our pending set
                foreach (ITransferBatch candidates in new TransferBatcher(pending.Eligible(inProgress)))
                {
                    Transfer t = candidates.ToTransfer();

                    // Stop at the first transfer that doesn't fit
                    if (!capacities.All(cap => cap.HasRoomFor(t))) break;

                    // Capacities are charged as each batch is accepted so that later batches in
                    // the same pass see the room already taken.
                    capacities.ForEach(cap => cap.Add(t));

                    // Mark it for processing
                    toStart.Add(t);
                    status.TransfersToStart += 1;

                    // Move it to in progress
                    this.inProgress.Add(t);

                    // Remove this transfer from pending. If it gets added back, it will be processed
                    // again after its changes have been merged in InProgressCollection.
                    // NOTE: Because of above pattern of matching the transfers, matching them will be
                    //       possible by reference.
                    foreach (SingleFileTransfer transfer in candidates)
                    {
                        this.pending.Remove(transfer);
                    }
                }
            }

            // Dispatch to thread pool
            foreach (Transfer transfer in toStart)
            {
                // Each transfer runs on its own task outside the queue lock; when it ends it
                // signals the scheduler so freed capacity is used at once.
                Task.Factory.StartNew((arg) =>
                {
                    this.Transfer(arg as Transfer);
                    try
                    {
                        // Manipulate the signal
                        // Don't accidentally resurrect a zombie; there's a race condition between
                        // checking for nulls on this and here when we're being disposed
                        if (!disposed) this.signal.Set();
                    }
                    catch { }
                }, transfer).IgnoreExceptions();
            }

            // Return the status
            return status;
        }

        private void NotifyUI(GarsaVanQueueState newState)
        {
            this._eventPublisher.Publish(new SyncQueueStateChangeEvent(newState));
        }

        private void OnQueueActivated()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                this._fileProgress.OnSyncStarted();

                // Send notification
                trace.Log("Notifying queue state as running");
                NotifyUI(GarsaVanQueueState.Syncing);
            }
            finally
            {
                trace.Exit();
            }
        }

        private void OnQueueDeactivated()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                this._fileProgress.OnSyncCompleted();

                // Send notification
                trace.Log("Notifying queue state as idle");
                NotifyUI(GarsaVanQueueState.Idle);

                // Clean Temp Folder
                _tempFileCleaner.ClearTempFiles();

            }
            finally
            {
                trace.Exit();
            }
        }

        private void ReportSchedulerStatus(SchedulerStatus lastStatus, SchedulerStatus currentStatus)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                // Log statistics
                trace.Log(FunctionTraceLevel.Debug, "Scheduler started {0} transfers ({1} in progress, {2} pending)",
                    currentStatus.TransfersToStart, 
                    currentStatus.InProgressBeforeSchedule, 
                    currentStatus.PendingBeforeSchedule);

                // Log concurrent transfer statistics in the file progress
                if ( currentStatus.InProgressAfterSchedule > 0 )
                {
                    this._fileProgress.activeConcurrentTransfers = currentStatus.InProgressAfterSchedule;
                }

                // Detect activation/deactivation
                bool queueWasEmpty = (lastStatus?.TotalInQueue ?? 0) == 0;
                // Emptiness uses counts taken before scheduling, so a pass that empties the queue
                // is reported as idle only on the following pass.
                bool queueIsEmpty = currentStatus.TotalInQueue == 0;

                // Queue activation/deactivation
                if (queueWasEmpty && !queueIsEmpty)
                {
                    // Activation and deactivation run on separate tasks so publishing events and
                    // clearing temp files never hold up the scheduler thread.
                    Task.Factory.StartNew(this.OnQueueActivated).IgnoreExceptions(trace);
                }
                if (queueIsEmpty && !queueWasEmpty)
                {
                    Task.Factory.StartNew(this.OnQueueDeactivated).IgnoreExceptions(trace);
                }
            }
            finally
            {
                trace.Exit();
            }     
        }

        /// <summary>
        /// Transfers the file in this transfer and records the result in the queue.
        /// On failure, applies retry logic and after retry exhaustion cleans up.
        /// On success, publishes telemetry and completes the transfer's task.
        /// </summary>
        /// <param name="transfer">Transfer configuration</param>
        private void Transfer(Transfer transfer)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // Target result
                SfResult? failureReason = null;

                // Target exception
                Exception finalException = null;

                // Telemetry measurements
                Stopwatch stopwatch = Stopwatch.StartNew();

                // Execute the transfer and report the result
                try
                {
                    // Transfer
                    trace.Log(FunctionTraceLevel.Info, $"{transfer} transfer starting");
                    SfResult result = transfer.DoTransfer();
                    trace.Log(FunctionTraceLevel.Info, $"{transfer} transfer finished with result {result}");
                    if (result != SfResult.success) failureReason = result;
                }
                catch (Exception ex)
                {
                    trace.Error("{0} exception", transfer);
                    trace.Except(ex);
                    finalException = ex;
                }
                finally
                {
                    // Record telemetry
                    stopwatch.Stop();

                    // Cleanup
                    lock (this.queueLock)
                    {
                        // The transfer leaves in-progress before retry handling runs, so a
                        // requeued retry is not rejected by Enqueue as a duplicate of itself.
                        this.inProgress.Remove(transfer);
                    }
                }

                // Publish a telemetry event
                if (failureReason == null && finalException == null)
                {
                    // Success path: the completion task is set here only for single-file
                    // transfers; batch members get their results through the retry handling on
                    // failure.
                    _eventPublisher?.Publish(transfer.SuccessTelemetry(stopwatch.Elapsed));
                    (transfer as SingleFileTransfer)?.CompletionTask.SetResult(true);
                }
                else
                {
                    string failureReasonString = failureReason != null
                        ? failureReason.ToString() : finalException?.GetType().Name ?? "unknown";
                    _eventPublisher?.Publish(transfer.FailureTelemetry(failureReasonString));
                    // Failure telemetry is published before retry handling, so each failed attempt
                    // is reported, including ones that will be retried.
                    HandleTransferFailure(transfer, failureReason, finalException);
                }

            }
            catch (Exception ex)
            {
                trace.Error("{0} Unhandled exception on worker thread", transfer);
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Re-queues the transfer if retry count is not exceeded
        /// </summary>
        /// <param name="transfer"></param>
        private void HandleTransferFailure(Transfer transfer, SfResult? failureReason, Exception exception)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                IList<SingleFileTransfer> transfersToRetry = transfer.ToRetry();
                foreach (SingleFileTransfer singleTransfer in transfersToRetry)
                {
                    singleTransfer.RetryCount++;
                    bool? result = null;
                    // RetryCount is incremented before this check, so with MAX_RETRY_COUNT of 3 a
                    // file gets its first attempt plus three retries: the fourth failure (count 4)
                    // gives up.
                    if (singleTransfer.RetryCount > TransferQueue.MAX_RETRY_COUNT)
                    {
                        trace.Error($"{singleTransfer} has failed {TransferQueue.MAX_RETRY_COUNT} times; giving up");
                        result = false;
                    }
                    //If the transfer is cancelled, the job is stopped or the job has been deleted, no need to retry.
                    else if (singleTransfer.IsJobStopped())
                    {
                        trace.Log(FunctionTraceLevel.Info, $"{singleTransfer} Job stopped, skipping retry");
                        result = false;
                    }
                    else if (singleTransfer.CancellationTokenSource.IsCancellationRequested)
                    {
                        trace.Log(FunctionTraceLevel.Info, $"{singleTransfer} cancellation requested, skipping retry");
                        result = false;
                    }
                    // Temporary failure that can be retried later.
                    else if (failureReason.HasValue && singleTransfer.ShouldRequeueLater(failureReason.Value))
                    {
                        trace.Error($"{singleTransfer} has temporaryily failed with {failureReason.Value}, wait to requeue the next time the job runs");
                        // Result false completes the caller's task now; the file is picked up
                        // again only when its job next runs.
                        result = false;
                    }
                    else if (transfersToRetry.Count > 1 || (failureReason.HasValue && singleTransfer.ShouldRequeueFailedTransfer(failureReason.Value)) || (exception != null && singleTransfer.ShouldRequeueFailedTransfer(exception)))
                    {
                        trace.Log(FunctionTraceLevel.Info, $"{singleTransfer} Adding failed file transfer to retry.");
                        // Make this transfer more pessimistic before requeueing so that it will have 
                        // a less aggressive transfer than the last time.
                        singleTransfer.TransferConfig = singleTransfer.DefaultPessimisticConfig();
                        // The completion task is left unset on this branch; the task already
                        // returned to the caller completes when the retried transfer finishes,
                        // since the same object and task source are re-enqueued.
                        this.Enqueue(singleTransfer);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Info, $"{singleTransfer} Skipping retry");
                        // Result true marks the failure as one that needs no retry, so the caller
                        // treats the file as handled.
                        result = true;
                    }

                    //Set the task result only if the other transfer is going to be retried.
                    if (result != null)
                    {
                        singleTransfer.CompletionTask.SetResult(result.Value);
                    }
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Uploads the file contents of the <c>File</c> to MeldaRix
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public Task<bool> EnqueueUpload(StorageFile file, Zone zone)
        {
            FileUpload fUpload = new FileUpload
            {
                FileName = file.Name,
                LocalPath = file.LocalFullPath,
                MeldaRixTargetFolderId = file.MeldarixParentId,
                Size = (file.LocalFSInfo as System.IO.FileInfo)?.Length ?? 0,
                Zone = zone ?? Zone.Unknown,
                CompletionTask = new TaskCompletionSource<bool>(),
                CancellationTokenSource = new CancellationTokenSource(),
                Queue = this
            };
            fUpload.TransferConfig = fUpload.DefaultOptimisticConfig();

            return this.Enqueue(fUpload);
        }

        /// <summary>
        /// Downloads a file from MeldaRix to the Local Storage
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public Task<bool> EnqueueDownload(StorageFile file, Zone zone)
        {
            FileDownload fDownload = new FileDownload
            {
                FileName = file.Name,
                LocalTargetFilePath = file.LocalFullPath,
                RemoteSourceFile = file.MeldaRixDirEnt,
                MeldaRixId = file.MeldaRixDirEnt.ID,
                Size = file.MeldaRixDirEnt.SizeBytes,
                Zone = zone ?? Zone.Unknown,
                CompletionTask = new TaskCompletionSource<bool>(),
                CancellationTokenSource = new CancellationTokenSource(),
                Queue = this
            };
            fDownload.TransferConfig = fDownload.DefaultOptimisticConfig();

            return this.Enqueue(fDownload);
        }

        private Task<bool> Enqueue(SingleFileTransfer transfer)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                bool shouldSignal = false;
                long? size = null;
                Task<bool> task;

                TransferEquatable key = transfer.EquatableKey;

                lock (this.queueLock)
                {
                    Transfer existing;
                    // An in-progress transfer for the same key blocks the new one only when sizes
                    // match; a different size is taken as a new version and is queued behind it.
                    if (this.inProgress.TryGetTransfer(key, out existing) && existing.Size == transfer.Size)
                    {
                        // We're currently transferring this version
                        trace.Log(FunctionTraceLevel.Info, "{0} same or newer change in progress; skipping", transfer);
                        // Duplicate requests get an already-completed false task, not the existing
                        // transfer's task.
                        task = Task.FromResult<bool>(false);
                    }
                    else if (this.pending.TryGetTransfer(key, out existing))
                    {
                        // We've already seen this change and are waiting to process it
                        trace.Log(FunctionTraceLevel.Info, "{0} same or newer change in queue; skipping", transfer);
                        task = Task.FromResult<bool>(false);
                    }
                    else
                    {
                        // ADD THE TRANSFER!
                        this.pending.Add(transfer);
                        size = transfer.Size;

                        // Get the task
                        task = transfer.CompletionTask.Task;
                        // Signal
                        shouldSignal = true;

                        trace.Log(FunctionTraceLevel.Info, "{0} added to queue", transfer);
                    }
                }

                // Progress bytes are added outside the lock and only when the transfer was
                // actually queued, so duplicates do not inflate the total.
                if (size != null)
                {
                    _fileProgress.AddFileInBytes(size.Value);
                }

                // Signalling after releasing the lock lets the scheduler take the lock without
                // contending with this thread.
                if (shouldSignal) signal.Set();
                return task;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Pauses the transfer queue
        /// </summary>
        public void Pause()
        {
            paused = true;
            signal.Set();
        }

        /// <summary>
        /// Resumes the transfer queue
        /// </summary>
        public void Resume()
        {
            paused = false;
            signal.Set();
        }

        /// <summary>
        /// Checks for active transfers
        /// </summary>
        /// <returns>TRUE if transfers are in progress, or pending for jobs that are not stopped</returns>
        public bool IsBusy()
        {
            lock (queueLock)
            {
                // Pending transfers of stopped jobs do not count as busy, so Dispose is not held
                // up by work that will never run.
                return inProgress.Transfers.Any() ||
                    pending.Transfers.Any(transfer => !transfer.IsJobStopped());
            }
        }

        /// <summary>
        /// Cancels an In-Progress file transfer, if thre is one with the given <c>localPath</c>.
        /// </summary>
        /// <param name="localPath"></param>
        /// <returns>TRUE if the operation is successful</returns>
        public bool CancelTransfer(string localPath)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                Transfer[] cancel;
                lock (queueLock)
                {
                    // Only in-progress transfers are matched; a pending transfer for the same path
                    // is left in the queue.
                    var cancelUploads = inProgress.Transfers
                        .Where(transfer => transfer is FileUpload)
                        .Cast<FileUpload>()
                        .Where(upload => SFSUtils.LocalPathsEqual(upload.LocalPath, localPath))
                        .ToArray();

                    var cancelDownloads = inProgress.Transfers
                        .Where(transfer => transfer is FileDownload)
                        .Cast<FileDownload>()
                        .Where(download => SFSUtils.LocalPathsEqual(download.LocalTargetFilePath, localPath))
                        .ToArray();

                    cancel = cancelUploads.Concat<Transfer>(cancelDownloads).ToArray();
                }

                // Cancellation is requested outside the lock so token callbacks cannot run while
                // the queue lock is held.
                foreach (Transfer transfer in cancel)
                {
                    trace.Log(FunctionTraceLevel.Info, "{0} cancelling by request", transfer);
                    transfer.CancellationTokenSource.Cancel();
                }

                return (cancel.Length > 0);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Cancels all in progress transfers in the queue
        /// </summary>
        public void CancelAllInProgressTransfers()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            Transfer[] cancels = null;
            lock (queueLock)
            {
                // A snapshot is taken under the lock so transfers finishing during cancellation do
                // not modify the collection being enumerated.
                cancels = inProgress.Transfers.ToArray();
            }

            foreach (Transfer transfer in cancels)
            {
                trace.Log(FunctionTraceLevel.Info, $"Canceling {transfer}");
                transfer.CancellationTokenSource.Cancel();
            }

            trace.Exit();
        }

        /// <summary>
        /// Sets the new maximum number of concurrent transfers
        /// </summary>
        /// <param name="newMaxConcurrentTransfers"></param>
        public void SetConcurrentTransferLimit(int newMaxConcurrentTransfers)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                if (newMaxConcurrentTransfers < 1)
                {
                    trace.Log(FunctionTraceLevel.Debug, "Received maxConcurrentTransfers < 1; setting to 1");
                    newMaxConcurrentTransfers = 1;
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Info, "Setting maxConcurrentTransfers to {0}", newMaxConcurrentTransfers);
                }

                bool signal = false;
                lock (queueLock)
                {
                    // Only a raised limit triggers an immediate pass; a lowered limit takes effect
                    // as running transfers finish, with none cancelled.
                    signal = newMaxConcurrentTransfers > maxConcurrentTransfers;

                    maxConcurrentTransfers = newMaxConcurrentTransfers;
                }

                if (signal) this.signal.Set();
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Returns a new instance of RestApiHelper for the given SyncJob
        /// </summary>
        /// <param name="job">SyncJob instance</param>
        /// <returns></returns>
        internal APIHelper GetApiHelper(SyncJob job)
        {
            // Use the default builder
            return new RestV3Helper(job, _sfApiProvider, _userCapabilitiesManager, _syncEngineService, _eventPublisher, new ApiUsage() { Reason = SyncReason.Transfer, RootFolderType = job.RootFolderType }, false);
        }

        /// <summary>
        /// Enters a marker into the queue noting that a file is under construction at <c>localPath</c>
        /// </summary>
        /// <param name="localPath"></param>
        /// <returns></returns>
        internal UnderConstructionState EnterUnderConstruction(String localPath)
        {
            return new UnderConstructionState(this._underConstruction, localPath);
        }

        /// <summary>
        /// Gets the file format validator associated with this transfer queue.
        /// </summary>
        /// <returns></returns>
        internal IFileFormatValidator GetFileFormatValidator()
        {
            return this._fileFormatValidator;
        }

        /// <summary>
        /// Gets the sync engine service associated with this transfer queue.
        /// </summary>
        /// <returns></returns>
        internal SyncEngineService GetSyncEngineService()
        {
            return this._syncEngineService;
        }

        /// <summary>
        /// Returns the FileProgressAll object
        /// </summary>
        /// <returns></returns>
        internal FileProgressAll GetFileProgressAll()
        {
            return this._fileProgress;
        }

        internal FileProgressAll.FileProgressSingle GetFileProgressSingle(SyncJob job, string localPath)
        {
            return this._fileProgress.SingleFile(_eventPublisher, job, localPath, localPath);
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // Disposing of us while transfers are in progress can produce NullExceptions when the
                // signaler is disposed for each.
                while (this.IsBusy())
                {
                    // A paused queue never starts its pending work, so only running transfers
                    // are waited for.
                    if (this.paused)
                    {
                        lock (queueLock)
                        {
                            if (!inProgress.Transfers.Any()) break;
                        }
                    }
                    Thread.Sleep(TransferQueue.DISPOSE_SPIN_TIMER);
                }

                // The flag is set before the signal so the woken scheduler sees it and exits.
                this.disposed = true;
                // Notify scheduler thread to exit
                this.signal.Set();
            }
        }
    }
}
