using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication
{
    /// <summary>
    /// Published when the last job served through a restricted zone is removed, so the zone's
    /// password is no longer needed.
    /// </summary>
    public class LastJobInRestrictedZoneRemovedEvent : ISyncEvent
    {
        public string RestrictedZoneProxyUri { get; set; }

        public LastJobInRestrictedZoneRemovedEvent(string restrictedZoneProxyUri)
        {
            RestrictedZoneProxyUri = restrictedZoneProxyUri;
        }
    }
}
