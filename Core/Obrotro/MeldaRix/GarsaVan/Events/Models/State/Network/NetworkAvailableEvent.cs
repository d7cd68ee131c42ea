/*
 * State-change event for the network becoming available; its details stay null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network;

public class NetworkAvailableEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
