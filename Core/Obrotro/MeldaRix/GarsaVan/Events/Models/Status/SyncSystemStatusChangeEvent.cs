/*
 * Sync event that carries a SystemStatus object rather than a details string.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Status
{
    public class SyncSystemStatusChangeEvent : ISyncEvent
    {
        public SystemStatus SystemStatus { get; set; }
    }
}
