/*
 * State-change event for a failed database write; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Database;

public class SyncDatabaseWriteFailedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
