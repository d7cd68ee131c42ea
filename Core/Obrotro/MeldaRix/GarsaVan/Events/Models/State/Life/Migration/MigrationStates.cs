/*
 * Defines migration state-change events for start, completion or cancellation, and failure, each
 * with a settable details string. A data-less ISyncEvent signals that a migration is needed.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration;

public class SyncMigrationStartedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

public class SyncMigrationCompleteOrCancelledEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

public class SyncMigrationFailedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}

public class SyncNeedForMigrationIdentifiedEvent  : ISyncEvent
{
}
