/*
 * Sync state-change event holding only a settable details string, with no behaviour or validation.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication
{
    public class MeldaRixRefreshingTokenEvent : ISyncStateChangeEvent
    {
        public string SyncStateChangeDetails { get; set; }
    }
}
