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
        Other,
        Move,

        // The names the API calls and the ENS client use. A rename is tracked as an update, so an
        // expected rename matches the one received.
        Modify = Update,
        Rename = Update,
        RENAME = Update,
        NoAction = Other
    }
}
