/*
 * State-change event for failed database preparation; its details string stays null unless set.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Database;

public class SyncDatabasePreparationFailedEvent : ISyncStateChangeEvent
{
    public string SyncStateChangeDetails { get; set; }
}
