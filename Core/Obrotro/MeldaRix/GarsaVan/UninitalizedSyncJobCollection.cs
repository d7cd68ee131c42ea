/*
 * A plain job list reporting Initialized false, whose path lookup always fails, yielding a null
 * job.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class UninitalizedSyncJobCollection : List<SyncJob>, ISyncJobCollection
    {
        public bool Initialized => false;

        public bool TryGetByPath(string absPath, out SyncJob job)
        {
            job = null;
            return false;
        }
    }
}
