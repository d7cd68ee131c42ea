/*
 * State-change event with no fields; only its type matters.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication
{
    public class MeldaRixUserLockedOutEvent : ISyncStateChangeEvent
    {
    }
}
