using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JalvaRa.Diagnostics;
using Obrotro.MeldaRix.GarsaVan.OS;
using Obrotro.MeldaRix.GarsaVan.Scheduler.Events;
using EnsEvent = MeldaRix.Ens.Client.EnsEvent;

namespace Obrotro.MeldaRix.GarsaVan.Scheduler
{
    /// <summary>
    /// Runs the jobs' syncs: at most one worker per job at a time and at most maxWorkers in all.
    /// Events that arrive while a job runs wait and run after it; an event of a kind that is
    /// already waiting adds nothing, and local changes join the changes already waiting.
    /// </summary>
    internal class SyncJobScheduler
    {
        private class JobQueue
        {
            public readonly List<SyncJobEvent> Pending = new List<SyncJobEvent>();
            public ISyncJobWorker Running;
        }

        private readonly object _lock = new object();
        private readonly ISyncJobWorkerFactory _workerFactory;
        private readonly int _maxWorkers;
        private readonly Dictionary<uint, JobQueue> _queues = new Dictionary<uint, JobQueue>();
        // Jobs with events waiting, in the order they became ready.
        private readonly List<uint> _ready = new List<uint>();
        private bool _stopped;

        public SyncJobScheduler(ISyncJobWorkerFactory workerFactory, int maxWorkers)
        {
            _workerFactory = workerFactory;
            _maxWorkers = Math.Max(1, maxWorkers);
        }

        public void ScheduleStartupSync(IEnumerable<SyncJob> jobs)
        {
            foreach (var job in jobs)
            {
                Schedule(new SyncJobEvent(EventType.Startup, job));
            }
        }

        public void ScheduleFullSync(IEnumerable<SyncJob> jobs)
        {
            foreach (var job in jobs)
            {
                Schedule(new SyncJobEvent(EventType.FullSyncRequested, job));
            }
        }

        public void ScheduleNewJobScan(SyncJob job)
        {
            Schedule(new SyncJobEvent(EventType.NewSyncJob, job));
        }

        public void ScheduleFailsafeTimerSync(SyncJob job)
        {
            Schedule(new SyncJobEvent(EventType.FailsafeTimer, job));
        }

        public void OnEnsEvent(SyncJob job, EnsEvent ensEvent)
        {
            Schedule(new SyncJobEvent(EventType.RemoteFilesystemEvent, job));
        }

        public void OnFileMonitorEvent(SyncJob job, SyncFolderChange[] changes)
        {
            // The monitor's queue is emptied by the first of several close events, so the later
            // ones bring nothing.
            if (changes == null || changes.Length == 0)
            {
                return;
            }
            var jobEvent = new SyncJobEvent(EventType.LocalFilesystemEvent, job);
            jobEvent.Changes.AddRange(changes);
            Schedule(jobEvent);
        }

        /// <summary>
        /// Drops what waits and completes when the running workers have ended.
        /// </summary>
        public Task Stop()
        {
            lock (_lock)
            {
                _stopped = true;
                _ready.Clear();
                foreach (var queue in _queues.Values)
                {
                    queue.Pending.Clear();
                }
                return Task.WhenAll(_queues.Values.Where(q => q.Running != null).Select(q => q.Running.Task));
            }
        }

        private void Schedule(SyncJobEvent jobEvent)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed, "{0}", jobEvent);
            lock (_lock)
            {
                if (_stopped)
                {
                    trace.Exit("Scheduler stopped");
                    return;
                }

                JobQueue queue;
                if (!_queues.TryGetValue(jobEvent.Job.Id, out queue))
                {
                    queue = new JobQueue();
                    _queues.Add(jobEvent.Job.Id, queue);
                }

                var waiting = queue.Pending.FirstOrDefault(e => e.EventType == jobEvent.EventType);
                if (waiting == null)
                {
                    queue.Pending.Add(jobEvent);
                }
                else
                {
                    waiting.Changes.AddRange(jobEvent.Changes);
                }

                if (queue.Running == null && !_ready.Contains(jobEvent.Job.Id))
                {
                    _ready.Add(jobEvent.Job.Id);
                }
                StartWorkers();
            }
            trace.Exit();
        }

        /// <summary>
        /// Called under the lock: gives a worker to each ready job while workers are free.
        /// </summary>
        private void StartWorkers()
        {
            while (_ready.Count > 0 && _queues.Values.Count(q => q.Running != null) < _maxWorkers)
            {
                var jobId = _ready[0];
                _ready.RemoveAt(0);
                var queue = _queues[jobId];
                var jobEvent = queue.Pending[0];
                queue.Pending.RemoveAt(0);

                var worker = _workerFactory.GetInstance(jobEvent);
                queue.Running = worker;
                worker.Task.ContinueWith(t => WorkerEnded(jobId), TaskScheduler.Default);
            }
        }

        private void WorkerEnded(uint jobId)
        {
            lock (_lock)
            {
                var queue = _queues[jobId];
                queue.Running = null;
                if (queue.Pending.Count > 0 && !_stopped)
                {
                    _ready.Add(jobId);
                }
                StartWorkers();
            }
        }
    }
}
