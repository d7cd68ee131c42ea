/*
 * Sync event with no fields; only its type reaches handlers.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Actions
{
    public class SyncNowClickedEvent : ISyncEvent
    {
    }
}
