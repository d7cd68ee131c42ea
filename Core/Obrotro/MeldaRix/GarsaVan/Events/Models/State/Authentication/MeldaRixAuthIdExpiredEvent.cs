/*
 * State-change event for an expired auth id; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;

public class MeldaRixAuthIdExpiredEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
