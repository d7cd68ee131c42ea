using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.State.Authentication
{
    /// <summary>
    /// Published when a new token is in use; AuthId names the sign-in it belongs to.
    /// </summary>
    public class MeldaRixTokenIsSetEvent : ISyncEvent
    {
        public string AuthId { get; set; }
    }
}
