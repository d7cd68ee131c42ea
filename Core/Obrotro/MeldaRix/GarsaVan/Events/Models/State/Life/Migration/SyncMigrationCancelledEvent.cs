/*
 * Data-free state-change event; its type alone carries the meaning.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration
{
    public class SyncMigrationCancelledEvent : ISyncStateChangeEvent
    {
    }
}
