/*
 * Watches a sync folder. The Created, Changed, Deleted and Renamed events each carry a
 * SyncFolderChange, a separate Error event carries a FolderMonitorError, and StopMonitor ends
 * watching.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    delegate void FolderChangeEvent(object sender, SyncFolderChange e);

    delegate void FolderMonitorErrorEvent(object sender, FolderMonitorError error);

    public enum SyncFolderChangeType
    {
        Create,
        Delete,
        Update,
        Rename
    }

    interface ISyncFolderMonitor : IDisposable
    {
        event FolderChangeEvent Changed;
        event FolderChangeEvent Created;
        event FolderChangeEvent Deleted;
        event FolderChangeEvent Renamed;
        event FolderMonitorErrorEvent Error;
        void StopMonitor();
    }
}
