using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network
{
    /// <summary>
    /// This event indicates that Sync has authenticated and successfully established communication with MeldaRix.
    /// </summary>
    public class MeldaRixConnectionEstablishedEvent : ISyncStateChangeEvent
    {
    }
}
