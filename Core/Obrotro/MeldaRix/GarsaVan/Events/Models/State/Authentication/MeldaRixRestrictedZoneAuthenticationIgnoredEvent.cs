/*
 * Holds a proxy URI string; unlike its two sibling authentication events, it is not an
 * ISyncStateChangeEvent.
 */
using SyncCommon.Events.Models.State.Authentication.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication
{
    public class MeldaRixRestrictedZoneAuthenticationIgnoredEvent : IMeldaRixRestrictedZoneAuthenticationEvent
    {
        public string RestrictedZoneProxyUri { get; set; }
    }
}
