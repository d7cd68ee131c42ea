/*
 * Carries a proxy URI string and implements both the restricted-zone authentication and
 * state-change event interfaces.
 */
using SyncCommon.Events.Models.State.Authentication.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication
{
    public class MeldaRixRestrictedZoneAuthenticationFailureEvent : IMeldaRixRestrictedZoneAuthenticationEvent, ISyncStateChangeEvent
    {
        public string RestrictedZoneProxyUri { get; set; }
    }
}
