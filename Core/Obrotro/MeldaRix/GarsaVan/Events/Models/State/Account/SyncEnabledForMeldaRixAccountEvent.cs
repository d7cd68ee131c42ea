/*
 * State-change event for sync being enabled; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account;

public class SyncEnabledForMeldaRixAccountEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
