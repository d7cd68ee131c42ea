using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.OS;

namespace Obrotro.MeldaRix.GarsaVan.Scheduler.Events
{
    /// <summary>
    /// One reason to run a job: what happened, and for local changes the changes themselves.
    /// </summary>
    internal class SyncJobEvent
    {
        public SyncJobEvent(EventType eventType, SyncJob job)
        {
            EventType = eventType;
            Job = job;
        }

        public EventType EventType { get; }
        public SyncJob Job { get; }
        public List<SyncFolderChange> Changes { get; } = new List<SyncFolderChange>();

        public override string ToString()
        {
            return $"{EventType} for job {Job.Id} ({Changes.Count} changes)";
        }
    }
}
