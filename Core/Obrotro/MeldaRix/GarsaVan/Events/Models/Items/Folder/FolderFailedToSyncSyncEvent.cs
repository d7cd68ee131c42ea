/*
 * Folder sync event whose only state is a settable Path string.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Items.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Items.Folder
{
    public class FolderFailedToSyncSyncEvent : IFolderSyncSyncEvent
    {
        public string Path { get; set; }
    }
}
