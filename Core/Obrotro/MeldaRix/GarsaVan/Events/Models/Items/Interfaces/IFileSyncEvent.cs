namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Items.Interfaces
{
    /// <summary>
    /// An item event about a file; Path is the file's path.
    /// </summary>
    public interface IFileSyncEvent : IItemSyncEvent
    {
    }
}
