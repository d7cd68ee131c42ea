using System;

namespace SyncCommon.SyncEngine.ENS
{
    /// <summary>
    /// ExpirationStartsAt uses DateTimeOffset, so the time keeps its offset when compared across
    /// zones.
    /// </summary>
    interface EnsEvent
    {
        string ItemId { get; }
        EnsEventType Action { get; }
        DateTimeOffset ExpirationStartsAt { get; }
    }

    public enum EnsEventType
    {
        Create,
        Update,
        Delete,
        Other
    }
}
