/*
 * A worker pairs the SyncJob it runs with the Task that runs it, so callers can await the work to
 * completion.
 */
using Obrotro.MeldaRix.GarsaVan.FileTransfer;

namespace Obrotro.MeldaRix.GarsaVan.Scheduler
{
    using Obrotro.MeldaRix.GarsaVan.Telemetry;
    using Obrotro.MeldaRix.GarsaVan.Utils;
    using System.Threading.Tasks;

    using SyncEngine = JalvaRa.SyncEngine;

    internal interface ISyncJobWorker
    {
        SyncJob Job { get; }
        Task Task { get; }
    }
}
