/*
 * State-change event for successful user authentication; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;

public class MeldaRixUserAuthenticatedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
