using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    /// <summary>
    /// This event indicates that the Sync process is resuming sync of individual file or folder jobs with MeldaRix.
    /// </summary>
    public class SyncingResumedEvent : ISyncStateChangeEvent
    {
    }
}
