/*
 * Empty state-change event; receivers act on its type alone.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account
{
    public class MeldaRixAccountUnlinkedEvent : ISyncStateChangeEvent
    {
    }
}
