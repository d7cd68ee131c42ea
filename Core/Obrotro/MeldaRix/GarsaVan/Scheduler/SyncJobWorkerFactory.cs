/*
 * Each job event passed to the factory gets its own SyncJobWorker, whose constructor immediately
 * starts the work on a pool thread and exposes the running Task to the caller. The worker asks the
 * shared SyncAlgorithmFactory for an algorithm tagged with a SyncReason taken from the event type,
 * picks the sync call by that type, and logs the outcome through a function trace. Exceptions
 * thrown while syncing are logged inside Run rather than left to fault the Task.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using Obrotro.MeldaRix.GarsaVan.OS;
using Obrotro.MeldaRix.GarsaVan.Scheduler.Events;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan.Scheduler
{
    internal class SyncJobWorkerFactory : ISyncJobWorkerFactory
    {
        /// <summary>
        /// Shared by every worker this factory creates; each worker still gets a fresh algorithm
        /// from it.
        /// </summary>
        private readonly SyncAlgorithmFactory _algorithmFactory;

        public SyncJobWorkerFactory(SyncAlgorithmFactory algorithmFactory)
        {
            _algorithmFactory = algorithmFactory;
        }

        public ISyncJobWorker GetInstance(SyncJobEvent jobEvent)
        {
            // Nothing is reused or queued: creating the worker starts the sync, so each call
            // begins new work.
            return new SyncJobWorker(jobEvent, _algorithmFactory);
        }
    }

    /// <summary>
    /// Runs one event of a job on a pool thread through a new SyncAlgorithm: a startup sync, a
    /// full pass for a new job or a requested sync, a pass that may skip unchanged folders for
    /// ENS and timer events, and the changes for a local event.
    /// </summary>
    internal class SyncJobWorker : ISyncJobWorker
    {
        public SyncJobWorker(SyncJobEvent jobEvent, SyncAlgorithmFactory algorithmFactory)
        {
            Job = jobEvent.Job;
            // Run is static and gets its inputs as arguments, so the pool thread never reads the
            // partly built worker.
            Task = Task.Run(() => Run(jobEvent, algorithmFactory));
        }

        public SyncJob Job { get; }
        public Task Task { get; }

        private static void Run(SyncJobEvent jobEvent, SyncAlgorithmFactory algorithmFactory)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Normal, "{0}", jobEvent);
            try
            {
                var algorithm = algorithmFactory.GetInstance(jobEvent.Job, new ApiUsage { Reason = Reason(jobEvent.EventType), RootFolderType = jobEvent.Job.RootFolderType });
                // Stays Success when a local event has no changes or only Mono folder changes;
                // with several changes, only the last OnUpdateFile result is kept and logged.
                SfResult result = SfResult.Success;
                switch (jobEvent.EventType)
                {
                    case EventType.Startup:
                        result = algorithm.StartupSync();
                        break;
                    case EventType.NewSyncJob:
                    case EventType.FullSyncRequested:
                        result = algorithm.Synchronize(false);
                        break;
                    case EventType.LocalFilesystemEvent:
                        foreach (var change in jobEvent.Changes)
                        {
                            // A folder that changed under Mono is scanned as a whole, as the Mac
                            // file monitor reports folder changes.
                            if (SFSUtils.IsMono && change.ChangeType == SyncFolderChangeType.Update && Directory.Exists(change.FilePath))
                            {
                                algorithm.OnMacFolderChanged(change.FilePath);
                            }
                            else
                            {
                                result = algorithm.OnUpdateFile(change);
                            }
                        }
                        break;
                    default:
                        // Remote and failsafe-timer events, and any event type not listed above,
                        // land here.
                        result = algorithm.Synchronize(true);
                        break;
                }
                trace.Log("{0} finished with {1}", jobEvent, result);
            }
            catch (SyncJobHaltedException)
            {
                // A halt is logged as a normal outcome, not an error.
                trace.Log("{0} halted: the job is paused or stopping", jobEvent);
            }
            catch (Exception ex)
            {
                trace.Error("{0} failed", jobEvent);
                trace.Except(ex);
            }
            finally
            {
                // In finally so every entered trace is closed after success, halt or failure.
                trace.Exit();
            }
        }

        /// <summary>
        /// NewSyncJob and FullSyncRequested fall to the default and are reported as ManualSync.
        /// </summary>
        private static SyncReason Reason(EventType eventType)
        {
            switch (eventType)
            {
                case EventType.Startup:
                    return SyncReason.StartupSync;
                case EventType.LocalFilesystemEvent:
                    return SyncReason.FilesystemTriggeredSync;
                case EventType.RemoteFilesystemEvent:
                    return SyncReason.EnsTriggeredSync;
                case EventType.FailsafeTimer:
                    return SyncReason.FailsafeTimerSync;
                default:
                    return SyncReason.ManualSync;
            }
        }
    }
}
