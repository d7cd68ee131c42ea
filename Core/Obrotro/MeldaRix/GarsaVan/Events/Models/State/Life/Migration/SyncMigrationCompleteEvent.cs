/*
 * Empty state-change event; receivers act on its type.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration
{
    public class SyncMigrationCompleteEvent : ISyncStateChangeEvent
    {
    }
}
