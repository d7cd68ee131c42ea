/*
 * Watches a root folder and all its subfolders with FileSystemWatcher and turns raw create,
 * change, delete and rename notifications into SyncFolderChange events carrying full paths. The
 * constructor requires the folder to exist, builds the root watcher and hands BuildWatcher to a
 * FolderLinksHelper. Watcher errors are forwarded through Error, optionally thinning floods of
 * buffer overflow errors using the last-overflow time and a suppression counter. StopMonitor
 * releases only the root watcher, while Dispose also disposes the link helper.
 */
using System;
using System.Linq;
using System.IO;
using JalvaRa.Diagnostics;
using SyncCommon.Settings;

namespace Obrotro.MeldaRix.GarsaVan.OS.Windows
{
    /// <summary>
    /// SyncFolderMonitor monitors a folder for any changes and passes the changes to
    /// any interested callers. The change event args will contain the full path of
    /// the file or folder that was affected by the change.
    /// </summary>
    internal sealed class SyncFolderMonitor : ISyncFolderMonitor
    {
        public event FolderChangeEvent Changed;
        public event FolderChangeEvent Created;
        public event FolderChangeEvent Deleted;
        public event FolderChangeEvent Renamed;
        public event FolderMonitorErrorEvent Error;

        /// <summary>
        /// Set to null by StopMonitor, so later StopMonitor calls find nothing to release.
        /// </summary>
        private FileSystemWatcher _watcher;
        private string RootFolder { get; }

        private readonly FolderLinksHelper _folderLinkHelper;
        /// <summary>
        /// Time of the most recent buffer overflow error, starting at construction time; OnError
        /// compares against it to detect bursts under one second.
        /// </summary>
        private DateTime _lastInternalBufferOverflowException;
        /// <summary>
        /// Count of overflow errors inside the current burst; zero means the next one is logged and
        /// raised.
        /// </summary>
        private long _numSuppresedInternalBufferOverflowExceptions;



        public SyncFolderMonitor(string folderPath, IFolderLinkCollection folderLinkCollection)
        {
            FunctionTrace trace = FunctionTrace.Enter();

            if (Directory.Exists(folderPath))
            {
                RootFolder = folderPath;
                _watcher = BuildWatcher(RootFolder);
                // BuildWatcher is passed as a delegate, so any watcher made through it reports to
                // this instance's handlers.
                _folderLinkHelper = new FolderLinksHelper(folderPath, folderLinkCollection, BuildWatcher, this);
                _lastInternalBufferOverflowException = DateTime.Now;
                _numSuppresedInternalBufferOverflowExceptions = 0;
            }
            else
            {
                throw new DirectoryNotFoundException("Unable to monitor non-existing folder.");
            }

            trace.Exit();
        }

        private FileSystemWatcher BuildWatcher(string path)
        {

            // IncludeSubdirectories lets one watcher cover the whole tree under the path.
            var watcher = new FileSystemWatcher()
            {
                Path = path,
                IncludeSubdirectories = true
            };

            // Add event handlers
            watcher.Changed += OnChange;
            // Created and Deleted share OnChange, which tells them apart by e.ChangeType.
            watcher.Created += OnChange;
            watcher.Deleted += OnChange;
            watcher.Renamed += OnRename;
            watcher.Error += OnError;

            // Begin watching
            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        #region common event raisers

        private void OnChange(object source, FileSystemEventArgs e)
        {
            var trace = FunctionTrace.Enter(keyItems: FunctionTraceLevel.Information);
            try
            {
                // FileInfo gives the full path and may throw PathTooLongException, handled below.
                // Exceptions thrown by subscribers are also caught and logged here rather than
                // leaving the handler.
                var file = new FileInfo(e.FullPath);

                trace.Log($"{e.ChangeType}:::{file.FullName}");

                // For non-rename changes the old and new paths are the same.
                var folderChange = new SyncFolderChange
                {
                    FilePath = file.FullName,
                    OldFilePath = file.FullName
                };

                // Any other ChangeType value matches no case and raises no event.
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Changed:
                        folderChange.ChangeType = SyncFolderChangeType.Update;
                        Changed?.Invoke(this, folderChange);
                        break;
                    case WatcherChangeTypes.Created:
                        folderChange.ChangeType = SyncFolderChangeType.Create;
                        Created?.Invoke(this, folderChange);
                        break;
                    case WatcherChangeTypes.Deleted:
                        folderChange.ChangeType = SyncFolderChangeType.Delete;
                        Deleted?.Invoke(this, folderChange);
                        break;
                }
            }
            catch (PathTooLongException)
            {
                trace.Error("Change received but the path is too long.");
            }
            catch (Exception ex)
            {
                trace.Log($"Exception received: change-{e.ChangeType}, file-{e.FullPath}");
                trace.Except(ex);
            }
            trace.Exit();
        }

        private void OnRename(object source, RenamedEventArgs e)
        {
            var trace = FunctionTrace.Enter(keyItems: FunctionTraceLevel.Information);
            try
            {
                var oldFile = new FileInfo(e.OldFullPath);
                var newFile = new FileInfo(e.FullPath);

                trace.Log($"Rename recieved for old to new:  {oldFile.FullName} --> {newFile.FullName}");

                var folderChange = new SyncFolderChange
                {
                    ChangeType = SyncFolderChangeType.Rename,
                    OldFilePath = oldFile.FullName,
                    FilePath = newFile.FullName
                };

                Renamed?.Invoke(this, folderChange);
            }
            catch (PathTooLongException)
            {
                trace.Error("Rename received but the path is too long.");
            }
            catch (Exception ex)
            {
                trace.Log($"Exception received: rename-{e.OldFullPath}, file-{e.FullPath}");
                trace.Except(ex);
            }
            trace.Exit();
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            var trace = FunctionTrace.Enter(keyItems: FunctionTraceLevel.Information);

            bool logException = true;
            // Suppression applies only when the setting is on and the exception's type is exactly
            // InternalBufferOverflowException; subclasses do not match.
            if (AppSettings.Options.Optimization_WatcherOverflowExceptionFloodSuppression && e.GetException().GetType() == typeof(System.IO.InternalBufferOverflowException))
            {
                logException = false;
                // Example with the previous overflow long ago, then overflows at 0, 0.3, 0.6 and
                // 2.0 seconds: at 0 the gap is over a second, so the counter resets to 0 and the
                // error is raised; at 0.3 the counter goes 0 to 1 silently; at 0.6 it is 1, so the
                // suppression note is logged and it becomes 2; at 2.0 it resets and the error is
                // raised again.
                TimeSpan timeSinceLastException = DateTime.Now - _lastInternalBufferOverflowException;
                _lastInternalBufferOverflowException = DateTime.Now;
                if (timeSinceLastException.TotalMilliseconds < 1000)
                {
                    if (_numSuppresedInternalBufferOverflowExceptions == 1)
                    {
                        trace.Error($"(Suppressing additional System.IO.InternalBufferOverflowException logs until changes settle down)");
                    }
                    _numSuppresedInternalBufferOverflowExceptions++;
                }
                else
                {
                    _numSuppresedInternalBufferOverflowExceptions = 0;
                }
            }

            // Errors that are not suppressible are always logged and raised. Error receives the
            // watcher as sender, not this monitor.
            if (logException || _numSuppresedInternalBufferOverflowExceptions == 0)
            {
                trace.Except(e.GetException());
                Error?.Invoke(sender, new FolderMonitorError { Error = e.GetException() });
            }

            trace.Exit();
        }

        private void ReleaseWatcher(FileSystemWatcher watcher)
        {
            // Events are turned off before handlers are detached, so the watcher stops raising
            // them before it is disposed.
            watcher.EnableRaisingEvents = false;
            watcher.Changed -= OnChange;
            watcher.Created -= OnChange;
            watcher.Deleted -= OnChange;
            watcher.Renamed -= OnRename;
            watcher.Error -= OnError;
            watcher.Dispose();
        }

        #endregion

        /// <summary>
        /// StopMonitor is called to stop the monitoring.
        /// </summary>
        public void StopMonitor()
        {
            if (_watcher != null)
            {
                ReleaseWatcher(_watcher);
                _watcher = null;
            }
        }

        #region IDisposable Members

        private bool _disposed;


        /// <summary>
        /// Managed cleanup happens only on the Dispose() path; the finalizer path just marks the
        /// object disposed. The link helper is disposed before the root watcher is released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
                if (disposing)
                {
                    _folderLinkHelper.Dispose();
                    StopMonitor();
                }
            _disposed = true;
        }

        ~SyncFolderMonitor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
