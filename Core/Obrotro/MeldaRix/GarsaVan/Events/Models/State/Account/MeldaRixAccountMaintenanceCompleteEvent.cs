/*
 * State-change event carrying nothing beyond its own type.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account
{
    public class MeldaRixAccountMaintenanceCompleteEvent : ISyncStateChangeEvent
    {
    }
}
