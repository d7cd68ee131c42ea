using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    /// <summary>
    /// This event indicates the Sync engine is exiting.
    /// </summary>
    public class SyncExitStartedEvent : ISyncStateChangeEvent
    {
    }
}
