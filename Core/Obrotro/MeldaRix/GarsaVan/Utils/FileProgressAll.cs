/*
 * Keeps running byte and item totals for a sync run, treats files under 1 MB as small files, and
 * estimates the seconds remaining from recent transfer rates. Callers register each file with
 * AddFileInBytes and mark its start with OnFileTransferStarted. They then report progress through
 * a FileProgressSingle from SingleFile, whose SendStatus updates the shared counters, writes a
 * snapshot to the dashboard model and publishes a progress event, each limited by time.
 * OnFileTransferCompleted feeds rate samples, RollbackFile and Undo withdraw a file, and
 * OnSyncStarted and OnSyncCompleted bracket the run. Most counter changes happen under synclock,
 * which the nested class also takes directly.
 */
using JalvaRa.Diagnostics;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using JalvaRa.Utils;
using JalvaRa.SyncEngine.Dashboard;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    class FileProgressAll : Progress
    {
        // *
        // * All the member variables are initialized in SetStaticVariables
        // *

        public int activeConcurrentTransfers;
        /// <summary>
        /// Keyed by file path. A null value means the transfer has started but has reported no
        /// progress yet; the first report replaces it with the reporting FileProgressSingle, so
        /// later reports can be turned into deltas against its Done.
        /// </summary>
        Dictionary<string, FileProgressSingle> dictFileProgress;
        /// <summary>
        /// Start time per file, set by OnFileTransferStarted and used by OnFileTransferCompleted to
        /// derive one rate sample, then removed.
        /// </summary>
        Dictionary<string, DateTime> dictFileStartedTime;
        /// <summary>
        /// Time of the last dashboard snapshot; MinValue makes the next interval check pass at
        /// once.
        /// </summary>
        DateTime LastUpdatedDatabase;
        /// <summary>
        /// Time of the last progress event, shared by every FileProgressSingle, so the one-second
        /// limit applies across all files rather than per file.
        /// </summary>
        DateTime LastUpdatedIPC;
        DateTime LastSyncStarted;
        DateTime LastSyncCompleted;
        double DefaultBytesPerSecond;
        double DefaultSecondsPerFile;
        /// <summary>
        /// Rate samples from files of at least smallFilesSizeLimit bytes; its Average drives the
        /// large-file part of the estimate.
        /// </summary>
        FixedSizedQueueWithAverage LastKnownBytesPerSecond;
        /// <summary>
        /// Durations of small files; its Average multiplied by the number of small files left gives
        /// their share of the estimate.
        /// </summary>
        FixedSizedQueueWithAverage LastKnownSecondsPerFile;
        /// <summary>
        /// Stays -1 until the first estimate, which makes TimeRemaining negative in early
        /// snapshots; set to 0 when a sync completes.
        /// </summary>
        long secondsRemaining;
        long overallByteDone;
        long overallByteTotal;
        long overallItemDone;
        long overallItemTotal;
        /// <summary>
        /// Files strictly below this size count as small in every total, done and rate branch, so a
        /// file of exactly 1,048,576 bytes is large.
        /// </summary>
        long smallFilesSizeLimit;
        long smallFilesByteDone;
        long smallFilesByteTotal;
        long smallFilesItemDone;
        long smallFilesItemTotal;
        object synclock;
        /// <summary>
        /// Count reports that gave up on the lock and all reports, for the completion log; both
        /// reset at sync start. updateReceived being 0 also marks the first report of a run.
        /// </summary>
        int updateSkipped;
        int updateReceived;
        private SyncEngineService _syncEngineService;
        /// <summary>
        /// Each read asks the service for the model again and can yield null, so every use checks
        /// for null first.
        /// </summary>
        private JalvaRa.SyncEngine.Dashboard.DataModel dashboardData
        {

            get
            {
                JalvaRa.SyncEngine.Dashboard.DataModel data;
                _syncEngineService.GetDashboardDataModel(out data);
                return data;
            }
        }

        private ISyncEventPublisher _eventPublisher;

        /// <summary>
        /// Mid-file reports write to the dashboard at most once per 5 seconds; a forced write still
        /// needs more than 1 second since the last one unless all registered bytes are done.
        /// </summary>
        const int maxIntervalUpdateDatabase = 5;     // in seconds
        const int minIntervalUpdateDatabase = 1;     // in seconds

#region Constructor
        public FileProgressAll(ISyncEventPublisher publisher, SyncEngineService syncEngineService)
        {
            _eventPublisher = publisher;
            _syncEngineService = syncEngineService;
            SetStaticVariables();
        }
#endregion

        /// <summary>
        /// The file must first be passed to OnFileTransferStarted; otherwise its progress reports
        /// are logged as errors and ignored.
        /// </summary>
        public FileProgressSingle SingleFile(ISyncEventPublisher publisher, SyncJob job, string filepath, string localPath)
        {
            return new FileProgressSingle(this, publisher, job, filepath, localPath);
        }

        internal void SetStaticVariables()
        {
            activeConcurrentTransfers = 1;
            dictFileProgress = new Dictionary<string, FileProgressSingle>();
            dictFileStartedTime = new Dictionary<string, DateTime>();
            LastUpdatedDatabase = DateTime.MinValue;
            LastUpdatedIPC = DateTime.MinValue;
            LastSyncStarted = DateTime.MinValue;
            LastSyncCompleted = DateTime.MinValue;
            DefaultBytesPerSecond = 1024 * 1024 * 1;        // 1 Mega Byte/second by default
            DefaultSecondsPerFile = 2;  // 2 seconds per file by default
            LastKnownBytesPerSecond = new FixedSizedQueueWithAverage(50, DefaultBytesPerSecond);
            LastKnownSecondsPerFile = new FixedSizedQueueWithAverage(200, DefaultSecondsPerFile);
            secondsRemaining = -1;       // expected to be calculated from onFileProgress
            overallByteDone = 0;
            overallByteTotal = 0;
            overallItemDone = 0;
            overallItemTotal = 0;
            smallFilesSizeLimit = 1024 * 1024;  // 1 MB
            smallFilesByteDone = 0;
            smallFilesByteTotal = 0;
            smallFilesItemDone = 0;
            smallFilesItemTotal = 0;
            synclock = new object();
            updateSkipped = 0;
            updateReceived = 0;
        }


        /// <summary>
        /// Registers one file before transfer. For example, 512,000 bytes raises both item totals
        /// by 1 and both byte totals by 512,000, while a 2 MB file touches only the overall totals.
        /// </summary>
        public void AddFileInBytes(long sizeBytes)
        {
            lock (synclock)
            {
                overallItemTotal += 1;
                overallByteTotal += sizeBytes;

                // files smaller than 1MB are counted as small files
                if (sizeBytes < smallFilesSizeLimit)
                {
                    smallFilesItemTotal += 1;
                    smallFilesByteTotal += sizeBytes;
                }
            }
        }

        /// <summary>
        /// Withdraws a file using the same size test as AddFileInBytes, so size should equal the
        /// value registered. Bytes already reported for it are taken back out of the done counters;
        /// a null entry means nothing was reported, so only the entry is removed. Item done counts
        /// are not changed.
        /// </summary>
        public void RollbackFile(string localPath, long size)
        {
            var fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Info, "Rolling back file: {0}", localPath);
            lock (synclock)
            {
                fn.Log("Before rolling back - {0}/{1} bytes, {2}/{3} files",
                    overallByteDone, overallByteTotal, overallItemDone, overallItemTotal);

                overallByteTotal -= size;
                overallItemTotal -= 1;
                if (size < smallFilesSizeLimit)
                {
                    smallFilesByteTotal -= size;
                    smallFilesItemTotal -= 1;
                }
                if (dictFileProgress.ContainsKey(localPath))
                {
                    if (dictFileProgress[localPath] != null)
                    {
                        overallByteDone -= dictFileProgress[localPath].Done;

                        if (size < smallFilesSizeLimit)
                        {
                            smallFilesByteDone -= dictFileProgress[localPath].Done;
                        }
                    }
                    dictFileProgress.Remove(localPath);
                }

                fn.Log("After rolling back - {0}/{1} bytes, {2}/{3} files",
                    overallByteDone, overallByteTotal, overallItemDone, overallItemTotal);
            }
            fn.Exit();
        }

        /// <summary>
        /// Sets the start time used for the duration log at completion. Zeroing updateReceived
        /// makes the next progress report write the dashboard immediately.
        /// </summary>
        public void OnSyncStarted()
        {
            FunctionTrace fn = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            lock (synclock)
            {
                LastSyncStarted = DateTime.UtcNow;
                updateReceived = 0;
                updateSkipped = 0;
            }
            fn.Exit();
        }

        /// <summary>
        /// Zeroes every done and total counter; the caller holds synclock.
        /// </summary>
        void initDoneTotal()
        {
            overallByteDone = 0;
            overallByteTotal = 0;
            overallItemDone = 0;
            overallItemTotal = 0;
            smallFilesByteDone = 0;
            smallFilesByteTotal = 0;
            smallFilesItemDone = 0;
            smallFilesItemTotal = 0;
        }

        public void OnSyncCompleted()
        {
            FunctionTrace fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            lock (synclock)
            {
                fn.Log("UpdateSkipped: {0} out of UpdateReceived: {1}", updateSkipped, updateReceived);
                fn.Log("{0} files (size {1} KB) was completed in {2} seconds ( {3} bytes/second)",
                    overallItemDone, CalculateKilobytes( overallByteDone ), (DateTime.UtcNow - LastSyncStarted).TotalSeconds, LastKnownBytesPerSecond.Average
                    );
                fn.Log("{0} small files (size {1} Bytes) was completed ( {2} seconds/file)",
                    smallFilesItemTotal, smallFilesByteTotal, LastKnownSecondsPerFile.Average);

                //
                // Clear File Progress related memory
                // and reset progress to default value
                //
                dictFileProgress.Clear();
                // Resetting these timestamps lets the next run write and notify without waiting
                // out the intervals.
                LastUpdatedDatabase = DateTime.MinValue;
                LastUpdatedIPC = DateTime.MinValue;

                // reset dashboard
                secondsRemaining = 0;
                initDoneTotal();
                // After the reset, done and total are both 0, so the done == total test inside
                // passes and the zeroed snapshot is written at once.
                updateDatabaseNow();

                LastSyncCompleted = DateTime.UtcNow;
                if(dashboardData != null)
                    dashboardData.Progress.SetLastSyncedAt(LastSyncCompleted);
            }
            fn.Exit();
        }

        /// <summary>
        /// Must come before any progress report for this path: the null entry is what
        /// updateMemoryOnFileProgress requires before it accepts reports, and the start time is the
        /// base for the rate sample.
        /// </summary>
        public void OnFileTransferStarted(string localPath)
        {
            FunctionTrace fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, localPath);
            lock (synclock)
            {
                dictFileProgress[localPath] = null;
                dictFileStartedTime[localPath] = DateTime.UtcNow;
            }
            fn.Exit();
        }

        /// <summary>
        /// Adds no bytes, since byte counts come only from progress reports. Removing the progress
        /// entry means any later report for this path is rejected.
        /// </summary>
        public void OnFileTransferCompleted(string localPath, long size)
        {
            FunctionTrace fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, localPath);
            lock (synclock)
            {
                dictFileProgress.Remove(localPath);
                Interlocked.Increment(ref overallItemDone);
                if (size < smallFilesSizeLimit)
                {
                    Interlocked.Increment(ref smallFilesItemDone);
                }

                // update estimation of bandwidth
                if (dictFileStartedTime.ContainsKey(localPath))
                {
                    // Only files with a recorded start time yield a rate sample.
                    double secondsForFile = (DateTime.UtcNow - dictFileStartedTime[localPath]).TotalSeconds;
                    double bytesPerSecond = 0;
                    if (secondsForFile > 0)     // <----- this validation is important to avoid 'divide by 0' case
                    {
                        bytesPerSecond = size / secondsForFile;
                    }
                    else
                    {
                        // For a small file only its duration is queued, so this fallback value
                        // only matters for large files.
                        bytesPerSecond = DefaultBytesPerSecond;
                    }

                    // For example, 4,194,304 bytes over 2 seconds queues 2,097,152 bytes/second,
                    // while a 100 KB file queues its duration in seconds instead.
                    if (size >= smallFilesSizeLimit)
                    {
                        LastKnownBytesPerSecond.Enqueue(bytesPerSecond);
                    }
                    else
                    {
                        LastKnownSecondsPerFile.Enqueue(secondsForFile);
                    }

                    dictFileStartedTime.Remove(localPath);
                }
            }
            fn.Exit();
        }

        /// <summary>
        /// Goes through to updateDatabaseNow only when more than 5 seconds have passed; that method
        /// then applies its own 1-second check.
        /// </summary>
        bool updateDatabase()
        {
            bool updated = false;
            if (DateTime.UtcNow - LastUpdatedDatabase > TimeSpan.FromMilliseconds(maxIntervalUpdateDatabase * 1000))
            {
                updated = updateDatabaseNow();
            }
            return updated;
        }

        bool updateDatabaseNow()
        {
            var fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
            bool updated = false;
            try
            {
                // Writes when all registered bytes are done or more than 1 second has passed; done
                // == total also holds at 0/0, so an empty run writes at once.
                if (this.overallByteDone == this.overallByteTotal || DateTime.UtcNow - LastUpdatedDatabase > TimeSpan.FromMilliseconds(minIntervalUpdateDatabase * 1000))
                {
                    ProgressSnapshot progress = new ProgressSnapshot
                    {
                        BytesDone = overallByteDone,
                        BytesTotal = overallByteTotal,
                        ItemsDone = (int)overallItemDone,
                        ItemsTotal = (int)overallItemTotal,
                        TimeRemaining = TimeSpan.FromSeconds(this.secondsRemaining)
                    };
                    // With no dashboard model the write is skipped, but LastUpdatedDatabase still
                    // advances and true is returned, so callers still send the event.
                    dashboardData?.Progress.SetProgress(progress);

                    LastUpdatedDatabase = DateTime.UtcNow;

                    fn.Log("Database updated - {0}/{1} bytes, {2}/{3} files",
                        overallByteDone, overallByteTotal, overallItemDone, overallItemTotal);
                    fn.Log("Seconds remaining: {0}, percent: {1}%",
                        secondsRemaining, overallByteDone <= 0 || overallByteTotal <= 0 ? 0 : overallByteDone * 100 / overallByteTotal);
                    updated = true;
                }
                else
                {
                    fn.Log("Database update skipped - {0}/{1} bytes, {2}/{3} files",
                        overallByteDone, overallByteTotal, overallItemDone, overallItemTotal);
                }

            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown; the method then returns false.
                fn.Except(e);
            }

            fn.Exit();
            return updated;
        }

        /// <summary>
        /// Withdraws a file and its start time, then writes the dashboard at once. RollbackFile
        /// takes synclock again, which works because Monitor locks are re-entrant on the same
        /// thread.
        /// </summary>
        public void Undo(string filepath, long size)
        {
            lock (synclock)
            {
                RollbackFile(filepath, size);
                if (dictFileStartedTime.ContainsKey(filepath))
                {
                    dictFileStartedTime.Remove(filepath);
                }
                updateDatabaseNow();
            }
        }

        private long CalculateKilobytes(long sizeInBytes)
        {
            return (long)Math.Round((double)(sizeInBytes / 1024), MidpointRounding.AwayFromZero);
        }

        // Represents the progress of a single file, reported into the parent FileProgressAll.
        internal class FileProgressSingle : Progress
        {
            private FileProgressAll _progressAll;
            public string FullFilePath { get; private set; }
            public string FileName { get; private set; }
            private ISyncEventPublisher _eventPublisher;
            const int minIntervalUpdateIPC = 1;      // in seconds

            public FileProgressSingle(FileProgressAll progressAll, ISyncEventPublisher publisher, SyncJob job, string filepath, string localPath) : base(job)
            {
                _progressAll = progressAll;
                _eventPublisher = publisher;
                FullFilePath = filepath;
                // FileName is filepath without its first localPath.Length characters; a filepath
                // shorter than localPath makes Substring throw.
                FileName = filepath.Substring(localPath.Length);
                LastUpdated = DateTime.MinValue;
            }

            // Send IPC for client UI for now
            public void SendStatus(long done, long total)
            {
                var fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                    FunctionTraceLevel.Debug,
                    string.Format( "Done = {0}  Total: {1} overallByteDone: {2} File: {3}",
                        done, total, _progressAll.overallByteDone, FullFilePath));
                // A stopped job is only logged; the report is still processed.
                if (Job.StopSyncing)
                    fn.Log("SyncJob is stopped");

                // detect unexpected value for progress done/total
                // such as negative size of done/total, done > total. etc.,
                // and bail out accordingly
                if (done < 0 || total < 0 || done > total)
                {
                    // if both done/total = -1, it's expected...
                    if (done != -1 || total != -1)
                    {
                        fn.Error(string.Format("unexpected value for done: {0} or total: {1}", done, total));
                    }
                    // A done and total pair of -1 and -1 also ends here, just without an error
                    // log.
                    fn.Exit();
                    return;
                }

                // A1. on a last upload wait for the progress lock and SEND progress,
                // A2. otherwise only if the progress lock is not acquired by any other thread
                bool hasGotLock = false;

                // The final report for a file blocks until it holds the lock, so reaching 100% is
                // always recorded; intermediate reports use TryEnter and are dropped when another
                // thread holds the lock.
                if (done == total)
                {
                    Monitor.Enter(_progressAll.synclock);
                    hasGotLock = true;
                }
                else
                {
                    hasGotLock = Monitor.TryEnter(_progressAll.synclock);
                }
                if (hasGotLock)
                {
                    try
                    {
                        OnFileProgress(done, total);
                    }
                    finally
                    {
                        Monitor.Exit(_progressAll.synclock);
                    }
                }
                else
                {
                    _progressAll.updateSkipped++;
                }
                // Incremented after OnFileProgress, so during the first report of a run
                // updateReceived is still 0.
                _progressAll.updateReceived++;
            }

            private void OnFileProgress(long done, long total)
            {
                // Counters and the estimate are updated first, so the snapshot and event below
                // carry the new values.
                updateMemoryOnFileProgress(done, total);

                // Don't do too frequent database update and notification,
                // it takes too much time, and
                // causes slows down in clouddrives dashboard for most users
                // with large number of files (100K-1M)
                bool updateNotificationSent;

                // A. Update Database initially, and at the end (100%) of sending file
                // B. Update database if "updateDatabase()" determines that it's not too frequent
                if (done == total || _progressAll.updateReceived == 0)
                {
                    // A file reaching 100% skips the 5-second wait but not the 1-second one,
                    // unless all registered bytes are done.
                    updateNotificationSent = _progressAll.updateDatabaseNow();
                }
                else
                {
                    updateNotificationSent = _progressAll.updateDatabase();
                }

                // On Mono an event is attempted for every accepted report with debug-level
                // logging, still limited by the 1-second interval; elsewhere only after a snapshot
                // was written.
                if (CommonUtils.IsMono)
                {
                    // server needs the exact updates
                    sendNotificationNow(true);
                    return;
                }

                // users don't need exact updates
                // send notification only if it it's necessary
                if (updateNotificationSent)
                {
                    sendNotificationNow();
                }
            }

            // Send progress notification over IPC
            private void sendNotificationNow(bool isFullLogNeeded = false)
            {
                var fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
                try
                {
                    // The interval is measured from the parent's LastUpdatedIPC, so any file's
                    // event delays every other file's.
                    if ((DateTime.UtcNow - _progressAll.LastUpdatedIPC) > TimeSpan.FromMilliseconds(minIntervalUpdateIPC * 1000))
                    {
                        // What it does is that it keeps dividing overall total bytes
                        // until it reach to "next lower" unit which is represented by 32bit int, instead of 64bits
                        // for example, if total is 3.2 gb (3,435,973,837 bytes), it will divide it by 1024 once,
                        // viola! total will represent in KB as 3,355,443, which is less than 4,294,967,295 (32bit int)
                        var doneInUnit = _progressAll.overallByteDone;
                        var totalInUnit = _progressAll.overallByteTotal;
                        // Done and total are divided together so their ratio holds; for example,
                        // 5,000,000,000 total and 2,500,000,000 done become 4,882,812 and
                        // 2,441,406 after one pass.
                        while (totalInUnit > uint.MaxValue)
                        {
                            doneInUnit /= 1024;
                            totalInUnit /= 1024;
                        }

                        _eventPublisher.Publish(new SyncingProgressChangeEvent(Job.Id, totalInUnit, doneInUnit));

                        // The same figures are logged either way; only the trace level differs.
                        if (isFullLogNeeded)
                        {
                            fn.Log(FunctionTraceLevel.Debug, "Notification sent over IPC - {0}/{1} bytes, {2}/{3} files",
                                _progressAll.overallByteDone, _progressAll.overallByteTotal, _progressAll.overallItemDone, _progressAll.overallItemTotal);
                            fn.Log(FunctionTraceLevel.Debug, "{0}/{1} bytes, {2}/{3} small files",
                                _progressAll.smallFilesByteDone, _progressAll.smallFilesByteTotal, _progressAll.smallFilesItemDone, _progressAll.smallFilesItemTotal);
                            fn.Log(FunctionTraceLevel.Debug, "Seconds remaining: {0}, percent: {1}%",
                                _progressAll.secondsRemaining, _progressAll.overallByteDone <= 0 || _progressAll.overallByteTotal <= 0 ? 0 : _progressAll.overallByteDone * 100 / _progressAll.overallByteTotal);
                            fn.Log(FunctionTraceLevel.Debug, "Speed: {0} bytes/second, and {1} seconds/file for small files",
                                _progressAll.LastKnownBytesPerSecond.Average, _progressAll.LastKnownSecondsPerFile.Average);
                        }
                        else
                        {
                            fn.Log(FunctionTraceLevel.Info, "Notification sent over IPC - {0}/{1} bytes, {2}/{3} files",
                                _progressAll.overallByteDone, _progressAll.overallByteTotal, _progressAll.overallItemDone, _progressAll.overallItemTotal);
                            fn.Log(FunctionTraceLevel.Info, "{0}/{1} bytes, {2}/{3} small files",
                                _progressAll.smallFilesByteDone, _progressAll.smallFilesByteTotal, _progressAll.smallFilesItemDone, _progressAll.smallFilesItemTotal);
                            fn.Log(FunctionTraceLevel.Info, "Seconds remaining: {0}, percent: {1}%",
                                _progressAll.secondsRemaining, _progressAll.overallByteDone <= 0 || _progressAll.overallByteTotal <= 0 ? 0 : _progressAll.overallByteDone * 100 / _progressAll.overallByteTotal);
                            fn.Log(FunctionTraceLevel.Info, "Speed: {0} bytes/second, and {1} seconds/file for small files",
                                _progressAll.LastKnownBytesPerSecond.Average, _progressAll.LastKnownSecondsPerFile.Average);
                        }
                        // Set only after Publish returns, so if Publish throws the next report
                        // tries again without waiting.
                        _progressAll.LastUpdatedIPC = DateTime.UtcNow;
                    }
                    else
                    {
                        fn.Log("Notification skipped - {0}/{1} bytes, {2}/{3} files",
                                _progressAll.overallByteDone, _progressAll.overallByteTotal, _progressAll.overallItemDone, _progressAll.overallItemTotal);
                    }
                }
                catch (Exception e)
                {
                    fn.Except(e);
                }
                fn.Exit();
                return;
            }

            void updateMemoryOnFileProgress(long done, long total)
            {
                FunctionTrace fn = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);
                long doneSinceLast = 0;
                // The entry exists only between OnFileTransferStarted and completion or rollback.
                if (!_progressAll.dictFileProgress.ContainsKey(FullFilePath))
                {
                    fn.Error(string.Format("Unexpected Progress data for file: {0}", FullFilePath));
                    fn.Exit();
                    return;
                }
                if (_progressAll.dictFileProgress[FullFilePath] != null)
                {
                    // Reports carry cumulative bytes, so only the growth is added; e.g. a previous
                    // Done of 300 and a new done of 500 adds 200 to the overall done.
                    doneSinceLast = done - _progressAll.dictFileProgress[FullFilePath].Done;
                    // A report going backwards changes no counter, estimate, Done or Total.
                    if (doneSinceLast < 0)
                    {
                        // if both done/total = -1, it's expected...
                        if (done != -1 || total != -1)
                        {
                            fn.Log("doneSinceLast is less than 0 - done: {0}, Done: {1}",
                                done, _progressAll.dictFileProgress[FullFilePath].Done);
                        }
                        fn.Exit();
                        return;
                    }
                    _progressAll.dictFileProgress[FullFilePath].Done += doneSinceLast;
                    _progressAll.overallByteDone += doneSinceLast;
                    // The small-file test here uses the reported total, while AddFileInBytes and
                    // RollbackFile use the registered size.
                    if (total < _progressAll.smallFilesSizeLimit)
                    {
                        _progressAll.smallFilesByteDone += doneSinceLast;
                    }
                }
                else
                {
                    // First report for this file: all of done counts, and this instance becomes
                    // the entry later reports are compared with.
                    doneSinceLast = done;
                    _progressAll.dictFileProgress[FullFilePath] = this;
                    _progressAll.dictFileProgress[FullFilePath].Done = doneSinceLast;
                    _progressAll.overallByteDone += doneSinceLast;
                    if (total < _progressAll.smallFilesSizeLimit)
                    {
                        _progressAll.smallFilesByteDone += doneSinceLast;
                    }
                }

                // Calculation based on bytes per second alone
                // is not accurate for syncing many small files
                // because it's bounded by network latency,
                // so small files are estimated by seconds per file instead
                if (_progressAll.LastKnownBytesPerSecond.Average > 0)
                {
                    // Large-file bytes left divided by the average rate. For example, 10 MB total
                    // with 1 MB small, 4 MB done with 0.5 MB small, at 1 MB/s gives 5.5, cast to
                    // 5; 5 small files left at 2 s each add 10, for 15 seconds.
                    _progressAll.secondsRemaining = (long)((_progressAll.overallByteTotal - _progressAll.smallFilesByteTotal - (_progressAll.overallByteDone - _progressAll.smallFilesByteDone)) / _progressAll.LastKnownBytesPerSecond.Average);
                    _progressAll.secondsRemaining += (long)((_progressAll.smallFilesItemTotal - _progressAll.smallFilesItemDone) * _progressAll.LastKnownSecondsPerFile.Average);
                    // Split across concurrent transfers; a zero or negative count falls back to 1
                    // to avoid dividing by zero.
                    _progressAll.secondsRemaining /= _progressAll.activeConcurrentTransfers > 0 ? _progressAll.activeConcurrentTransfers : 1;
                }

                Done = done;
                Total = total;
                fn.Exit();
                return;
            }
        }
    }
}
