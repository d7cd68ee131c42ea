namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Items.Interfaces
{
    /// <summary>
    /// An item event about a folder; Path is the folder's path.
    /// </summary>
    public interface IFolderSyncSyncEvent : IItemSyncEvent
    {
    }
}
