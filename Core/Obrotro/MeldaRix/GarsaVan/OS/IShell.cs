/*
 * Extends overlay notification with shell notices for a file delete, a file state change and a
 * folder rename, plus moving a file or folder to the recycle bin or deleting it.
 */
namespace Obrotro.MeldaRix.GarsaVan.OS
{
    using SyncEngine = JalvaRa.SyncEngine;

    interface IShell : IOverlayNotifier
    {
        void NotifyShellOfFileDelete(string fullFileName);
        void NotifyShellOfFileChange(string fullFileName, SyncEngine.SfFileState newState);
        void NotifyShellOfFolderRename(string oldFullFolderName, string newFullFolderName);
        SyncEngine.SfResult MoveFileToRecycleBinOrDelete(string fullFileName, bool folder);
    }
}
