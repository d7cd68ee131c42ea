using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Obrotro.MeldaRix.GarsaVan.Interop;
using Obrotro.MeldaRix.GarsaVan.Interop.Mono;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan.OS.Mono
{
    /// <summary>
    /// The OS Specific functionality Folder Monitor
    /// </summary>
    internal class SyncFolderMonitor : ISyncFolderMonitor, IDisposable
    {
        /// <summary>
        /// Path of the root folder
        /// </summary>
        private string _syncRootFolder;
        /// <summary>
        /// Required for IDisposable.
        /// </summary>
        private bool m_Disposed;

        /// <summary>
        /// file system event delegate
        /// </summary>
        public event FolderChangeEvent Changed;

        /// <summary>
        /// file system event delegate
        /// </summary>
        public event FolderChangeEvent Created;

        /// <summary>
        /// file system event delegate
        /// </summary>
        public event FolderChangeEvent Deleted;

        /// <summary>
        /// file system event delegate
        /// </summary>
        public event FolderChangeEvent Renamed;

        /// <summary>
        /// error event delegate
        /// </summary>
        public event FolderMonitorErrorEvent Error;

        /// <summary>
        /// Constructs the monitor object
        /// </summary>
        /// <param name="syncRootFolder">root folder path</param>
        public SyncFolderMonitor(string syncRootFolder)
        {
            // Nothing is registered unless the folder exists. A missing folder makes construction
            // throw DirectoryNotFoundException, and RootFolder is never set.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            trace.Log("SyncFolderMonitor: Creating SyncFolderMonitor for [ {0} ]", syncRootFolder);
            if (Directory.Exists(syncRootFolder))
            {
                _syncRootFolder = syncRootFolder;
                trace.Log("SyncFolderMonitor: Calling InitSFFileMon");
                InitSFFileMon();
            }
            else
            {
                throw new DirectoryNotFoundException("Unable to monitor non-existing folder.");
            }
            trace.Exit();
        }

        /// <summary>
        /// The root folder that is being monitored
        /// </summary>
        public string RootFolder
        {
            get { return _syncRootFolder; }
        }

        /// <summary>
        /// Initialize the SF File Mon
        /// </summary>
        private void InitSFFileMon()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            trace.Log("SyncFolderMonitor: Inside InitSFFileMon [ {0} ] - registering file notification handler", RootFolder);
            // From this point the native monitor calls OnFileChange_mono for changes under the
            // root. Unregistering uses the same RootFolder value, so it must not change while
            // monitoring.
            SFFileMon.Register (RootFolder, OnFileChange_mono);

            trace.Exit();
        }

        /// <summary>
        /// Uninitialize the SF File Mon
        /// </summary>
        private void UninitSFFileMon()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            trace.Log("SyncFolderMonitor: Inside UninitSFFileMon [ {0} ] - unregistering file notification handler", RootFolder);
            SFFileMon.Unregister (RootFolder);

            trace.Exit();
        }


        /// <summary>
        /// Called by File watcher after a change is notified
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnChange(object source, System.IO.FileSystemEventArgs e)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            trace.Log("{0}:::{1}", e.ChangeType, e.FullPath);

            SyncFolderChange syncFolderChange = new SyncFolderChange();
            syncFolderChange.FilePath = e.FullPath;
            // Non-rename changes carry the same path as both old and new, so listeners can read
            // OldFilePath for every change type.
            syncFolderChange.OldFilePath = e.FullPath;

            // Any other change type raises no event. This includes All, which an unknown native
            // reason maps to.
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    syncFolderChange.ChangeType = SyncFolderChangeType.Update;
                    if (Changed != null) Changed(this, syncFolderChange);
                    break;
                case WatcherChangeTypes.Created:
                    syncFolderChange.ChangeType = SyncFolderChangeType.Create;
                    if (Created != null) Created(this, syncFolderChange);
                    break;
                case WatcherChangeTypes.Deleted:
                    syncFolderChange.ChangeType = SyncFolderChangeType.Delete;
                    if (Deleted != null) Deleted(this, syncFolderChange);
                    break;
            }

            trace.Exit();
        }

        /// <summary>
        /// Called by File watcher after a rename is notified
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnRename(object source, System.IO.RenamedEventArgs e)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            trace.Log("Rename recieved for old to new:  {0} --> {1}", e.OldFullPath, e.FullPath);

            //Notify rename
            SyncFolderChange syncFolderChange = new SyncFolderChange();
            syncFolderChange.ChangeType = SyncFolderChangeType.Rename;
            syncFolderChange.OldFilePath = e.OldFullPath;
            syncFolderChange.FilePath = e.FullPath;

            if (Renamed != null)
            {
                trace.Log("Triggering rename event");
                try
                {
                    Renamed(this, syncFolderChange);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// Called by FSEventStream after a change is notified
        /// </summary>
        private void OnFileChange_mono(string pathOriginal, string pathNew, SfFileNotificationReason reason)
        {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            trace.Log("OnFileChange_mono: Called");
            trace.Log("OnFileChange_mono: original path [ {0} ]", pathOriginal);
            trace.Log("OnFileChange_mono: new path [ {0} ]", pathNew);
            string folderPath = string.Empty;


            folderPath = Path.GetDirectoryName(pathOriginal);
            trace.Log("OnFileChange_mono: GetDirectoryName Win API path [ {0} ]", folderPath);

            folderPath = GetDirFromFilePath(pathOriginal);
            trace.Log("OnFileChange_mono: CUSTOM GetDirectoryName path [ {0} ]", folderPath);

            // A rename becomes one Renamed event carrying both paths. Every other reason goes
            // through OnChange. Event args join their folder and names, so the folder is the root
            // and the names are relative to it.
            string root = RootFolder.TrimEnd(Path.DirectorySeparatorChar);
            if (reason == SfFileNotificationReason.sf_notify_reason_ren)
            {
                RenamedEventArgs eventArg = new RenamedEventArgs(
                            WatcherChangeTypes.Renamed,
                            root,
                            pathNew.Substring(root.Length + 1),
                            pathOriginal.Substring(root.Length + 1));
                OnRename (this, eventArg);
            }
            else
            {
                FileSystemEventArgs eventArg = new FileSystemEventArgs(
                            MapFileNotifReasonToWatcherChangeType(reason),
                            root,
                            pathOriginal.Substring(root.Length + 1));
                OnChange(this, eventArg);
            }
            trace.Exit();
        }
        /// <summary>
        /// GetDirFromFilePath - get directory from full file path
        /// </summary>
        /// <param name="FullFilePath">full file path</param>
        private string GetDirFromFilePath(String FullFilePath)
        {
            // Empty entries are dropped, so doubled separators collapse. A path with no segments
            // leaves pathList empty, and pathList[0] then throws IndexOutOfRangeException.
            string[] pathList = FullFilePath.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            string dirPath = pathList[0];
            // Every segment except the last is joined. For example, "Sync/Docs/a.txt" gives
            // "Sync/Docs", and a single-segment path returns that segment.
            for (int index = 1; index < pathList.Length - 1; index++)
            {
                dirPath = dirPath + Path.DirectorySeparatorChar + pathList[index];
            }
            return dirPath;
        }

        private WatcherChangeTypes MapFileNotifReasonToWatcherChangeType(SfFileNotificationReason reason)
        {
            // Reasons outside the four known ones stay All, which OnChange ignores.
            WatcherChangeTypes evenType = WatcherChangeTypes.All;
            switch (reason)
            {
                case SfFileNotificationReason.sf_notify_reason_add:
                    evenType = WatcherChangeTypes.Created;
                    break;
                case SfFileNotificationReason.sf_notify_reason_del:
                    evenType = WatcherChangeTypes.Deleted;
                    break;
                case SfFileNotificationReason.sf_notify_reason_mod:
                    evenType = WatcherChangeTypes.Changed;
                    break;
                // Renames are sent to OnRename before this mapping is used, so OnFileChange_mono
                // never reaches this case.
                case SfFileNotificationReason.sf_notify_reason_ren:
                    evenType = WatcherChangeTypes.Renamed;
                    break;
            }
            return evenType;
        }

        /// <summary>
        /// Stops the monitoring of the file system
        /// </summary>
        public void StopMonitor()
        {
            UninitSFFileMon();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="Disposing"></param>
        protected virtual void Dispose(bool Disposing)
        {
            // A finalizer call (Disposing false) never unregisters the native monitor. Only an
            // explicit Dispose stops it.
            if (!this.m_Disposed)
            {
                if (Disposing)
                {
                    StopMonitor();
                }
            }
            // The flag is set in both cases, so any later Dispose call does nothing.
            m_Disposed = true;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SyncFolderMonitor()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Once the monitor has been unregistered there is nothing left for the finalizer to
            // do.
            GC.SuppressFinalize(this);
        }
    }
}
