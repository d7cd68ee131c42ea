using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    /// <summary>
    /// This event indicates that the database has been wiped.
    /// </summary>
    public class SyncWipeCompleteEvent : ISyncStateChangeEvent
    {
    }
}
