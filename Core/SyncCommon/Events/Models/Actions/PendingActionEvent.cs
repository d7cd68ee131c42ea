using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.Actions
{
    /// <summary>
    /// Tells that work named by ActionId is pending (IsPending) or done, so shutdown can wait for
    /// it.
    /// </summary>
    public class PendingActionEvent : ISyncEvent
    {
        public ulong ActionId { get; }
        public bool IsPending { get; }

        public PendingActionEvent(ulong actionId, bool isPending)
        {
            ActionId = actionId;
            IsPending = isPending;
        }
    }
}
