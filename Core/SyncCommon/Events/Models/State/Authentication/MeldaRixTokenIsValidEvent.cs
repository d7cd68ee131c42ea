using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.State.Authentication
{
    /// <summary>
    /// Published when the stored token has been checked and is still good.
    /// </summary>
    public class MeldaRixTokenIsValidEvent : ISyncEvent
    {
    }
}
