/*
 * State-change event for failed record removal; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Database;

public class SyncDatabaseRecordRemovalFailedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
