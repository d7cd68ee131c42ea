using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State
{
    /// <summary>
    /// This event indicates that jobs are waiting to be synced but are not currently available.
    /// </summary>
    public class SyncJobsUnavailableEvent : ISyncStateChangeEvent
    {
    }
}
