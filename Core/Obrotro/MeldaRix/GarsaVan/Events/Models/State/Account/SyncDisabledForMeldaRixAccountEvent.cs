/*
 * State-change event for sync being disabled; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account;

public class SyncDisabledForMeldaRixAccountEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
