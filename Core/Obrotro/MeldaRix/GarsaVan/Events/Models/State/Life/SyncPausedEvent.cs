using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    /// <summary>
    /// This event indicates that the Sync process has been paused.
    /// </summary>
    public class SyncPausedEvent : ISyncStateChangeEvent
    {
    }
}
