using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    /// <summary>
    /// This event indicates that the Sync engine has started its initialization process.
    /// </summary>
    public class SyncInitializingEvent : ISyncStateChangeEvent
    {
    }
}
