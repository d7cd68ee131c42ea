using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.State.Authentication
{
    /// <summary>
    /// Published when the token is removed, on sign-out or when it cannot be used.
    /// </summary>
    public class MeldaRixTokenClearedEvent : ISyncEvent
    {
    }
}
