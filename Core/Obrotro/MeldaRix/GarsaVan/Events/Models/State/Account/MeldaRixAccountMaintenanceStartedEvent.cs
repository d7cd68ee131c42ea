/*
 * State-change event whose details string comes from the constructor's errorMessage argument, so
 * that text must be supplied when the event is created.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account;

public class MeldaRixAccountMaintenanceStartedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }

    public MeldaRixAccountMaintenanceStartedEvent(string errorMessage)
    {
        SyncStateChangeDetails = errorMessage;
    }
}
