using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.State.Authentication
{
    /// <summary>
    /// Published when the token could not be refreshed; the user must sign in again.
    /// </summary>
    public class MeldaRixRefreshTokenFailedEvent : ISyncEvent
    {
    }
}
