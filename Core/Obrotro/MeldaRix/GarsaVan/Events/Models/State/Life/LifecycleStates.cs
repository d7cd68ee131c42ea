using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;

// Started at system start when connection configured and not paused.
public class SyncConfiguredEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

// Started at system start when connection not configured.
// Or :
// Started when sync jobs are done synching.
public class SyncIdleEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

// Started when all jobs are done synching.
public class SyncingCompleteEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

// Started when sync pickup has found jobs that need to sync.
public class SyncingEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

/// <summary>
/// Started when the user resumes a paused sync; pairs with SyncPausedByUserEvent.
/// </summary>
public class SyncResumedByUserEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

/// <summary>
/// Carries no data, and as a plain sync event it has no details string.
/// </summary>
public class SyncEngineInitializedEvent : ISyncEvent
{
}

// Started when user chooses [Pause Sync]
public class SyncPausedByUserEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

// Started when user chooses [Disconnect]
public class SyncUnconfiguredEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

/// <summary>
/// Started when a remote wipe has finished; follows SyncRemoteWipingEvent.
/// </summary>
public class SyncRemoteWipeCompleteEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

/// <summary>
/// Started while a remote wipe is under way, before SyncRemoteWipeCompleteEvent.
/// </summary>
public class SyncRemoteWipingEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
