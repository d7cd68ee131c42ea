/*
 * State-change event for a failed restricted zone login that stores the proxy URI passed to its
 * constructor as its details string.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;

public class RestrictedZoneAuthenticationFailureEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }

    public RestrictedZoneAuthenticationFailureEvent(string restrictedZoneProxyUri)
    {
        SyncStateChangeDetails = restrictedZoneProxyUri;
    }
}
