/*
 * Builds the worker for a SyncJobEvent, returning an ISyncJobWorker that exposes that job and its
 * task.
 */
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan.Scheduler
{
    using Obrotro.MeldaRix.GarsaVan.OS;
    using Obrotro.MeldaRix.GarsaVan.Scheduler.Events;


    internal interface ISyncJobWorkerFactory
    {
        ISyncJobWorker GetInstance(SyncJobEvent jobEvent);
    }
}
