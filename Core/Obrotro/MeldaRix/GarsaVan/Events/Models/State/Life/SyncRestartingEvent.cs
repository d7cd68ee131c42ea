using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    /// <summary>
    /// This event indicates that the Sync process is restarting.
    /// </summary>
    public class SyncRestartingEvent : ISyncStateChangeEvent
    {
    }
}
