/*
 * Contract for sync events that identify an item by a Path string.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Items.Interfaces
{
    public interface IItemSyncEvent : ISyncEvent
    {
        string Path { get; set; }
    }
}
