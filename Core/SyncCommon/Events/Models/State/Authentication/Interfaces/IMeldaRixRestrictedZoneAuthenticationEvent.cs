/*
 * Sync event contract exposing a settable restricted-zone proxy URI string.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.State.Authentication.Interfaces
{
    public interface IMeldaRixRestrictedZoneAuthenticationEvent : ISyncEvent
    {
        string RestrictedZoneProxyUri { get; set; }
    }
}
