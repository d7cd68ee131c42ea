/*
 * Sync state change event that carries only a free-text string describing the change.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State
{
    public class MeldaRixUserDowngradedToClientEvent : ISyncStateChangeEvent
    {
        public string SyncStateChangeDetails { get; set; }
    }
}
