/*
 * Finds the sync process by name once, at construction, and keeps its wrapper and executable path.
 * IsSyncRunning, Close and StartSync all act on that snapshot. Close first asks the process to
 * exit by signalling a named global event. It kills the process if signalling fails or if the wait
 * does not report an exit. Errors in Close are logged, not thrown.
 */
using System;
using Obrotro.Sync.Unlink.Interfaces;
using log4net;

namespace Obrotro.Sync.Unlink
{
    public class SyncProcessHandler
    {
        private const string CloseEventSync = @"Global\SyncCloseRequest";
        internal const string SyncName = "MeldaRixSync";

        private readonly ISystemEventWrapper _systemEventWrapper;
        private readonly IProcessWrapper _syncProcess;
        private readonly IProcessManager _processManager;
        private readonly string _syncProcessPath;
        private readonly ILog _logger = LogManager.GetLogger("SyncUnlinkApp");

        public SyncProcessHandler(ISystemEventWrapper systemEventWrapper, IProcessManager processManager)
        {
            _systemEventWrapper = systemEventWrapper;
            _processManager = processManager;
            _syncProcess = _processManager.GetByName(SyncName);
            _syncProcessPath = _syncProcess?.Path;
        }

        /// <summary>
        /// This is false when no process of that name was found at construction.
        /// </summary>
        public virtual bool IsSyncRunning => _syncProcess?.IsRunning() ?? false;

        public void Close()
        {
            try
            {
                if (!IsSyncRunning)
                {
                    return;
                }

                // If SetEvent returns false, the process is killed at once. Otherwise the code
                // waits (ProcessWrapper waits up to 5 seconds) and kills it only if it is still
                // running.
                if (!_systemEventWrapper.SetEvent(CloseEventSync))
                {
                    _syncProcess.Terminate();
                }
                else if (!_syncProcess.WaitForExit())
                {
                    _syncProcess.Terminate();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
            }
        }

        public void StartSync()
        {
            // This uses the path captured at construction, which is null when no process was found
            // then. ProcessManager.Start logs a failure to start instead of throwing.
            _processManager.Start(_syncProcessPath);
        }
    }
}
