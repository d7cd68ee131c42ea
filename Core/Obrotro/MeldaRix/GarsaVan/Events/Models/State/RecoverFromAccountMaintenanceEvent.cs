/*
 * State-change event for recovery from account maintenance; its details stay null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State;

public class RecoverFromAccountMaintenanceEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
