/*
 * Sync event whose only data is the refreshed service token, set by whoever raises it.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.Sync.Service.Authentication
{
    class RefreshTokenCompleteEvent : ISyncEvent
    {
        public ServiceToken RefreshedServiceToken { get; set; }
    }
}
