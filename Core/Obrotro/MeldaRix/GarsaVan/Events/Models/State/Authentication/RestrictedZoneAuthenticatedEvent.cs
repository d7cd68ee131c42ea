/*
 * State-change event that stores the restricted zone proxy URI passed to its constructor as its
 * details string.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;

public class RestrictedZoneAuthenticatedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }

    public RestrictedZoneAuthenticatedEvent(string restrictedZoneProxyUri)
    {
        SyncStateChangeDetails = restrictedZoneProxyUri;
    }
}
