using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    /// <summary>
    /// This event indicates that the Sync engine has completed its initialization process and is ready to sync.
    /// </summary>
    public class SyncInitializedEvent : ISyncStateChangeEvent
    {
    }
}
