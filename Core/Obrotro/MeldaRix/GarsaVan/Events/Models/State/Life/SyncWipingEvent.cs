/*
 * State-change event with no data; handlers respond to its type.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life
{
    public class SyncWipingEvent : ISyncStateChangeEvent
    {
    }
}
