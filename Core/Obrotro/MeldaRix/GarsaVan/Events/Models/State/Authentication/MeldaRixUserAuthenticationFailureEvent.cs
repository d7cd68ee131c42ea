/*
 * State-change event for failed user authentication; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;

public class MeldaRixUserAuthenticationFailureEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
