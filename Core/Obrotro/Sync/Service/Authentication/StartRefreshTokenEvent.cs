/*
 * A sync event with no data, so only its type carries meaning to handlers.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.Sync.Service.Authentication
{
    class StartRefreshTokenEvent : ISyncEvent
    { 
    }
}
