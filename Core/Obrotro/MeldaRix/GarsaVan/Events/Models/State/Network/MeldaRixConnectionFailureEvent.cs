using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network
{
    /// <summary>
    /// This event indicates that Sync is experiencing communication difficulties with MeldaRix.
    /// </summary>
    public class MeldaRixConnectionFailureEvent : ISyncStateChangeEvent
    {
    }
}
