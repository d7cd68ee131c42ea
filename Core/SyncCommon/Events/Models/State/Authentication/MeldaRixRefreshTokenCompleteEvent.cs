/*
 * Sync event holding only a settable AuthId string, unvalidated and possibly null.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.State.Authentication
{
    public class MeldaRixRefreshTokenCompleteEvent : ISyncEvent
    {
        public string AuthId { get; set; }
    }
}
