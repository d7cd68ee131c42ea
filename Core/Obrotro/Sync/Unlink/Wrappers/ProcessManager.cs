/*
 * Wraps processes, either by starting a program or by finding a running one by name. Both methods
 * log the message and stack trace on failure and return null, so callers must handle null.
 * GetByName logs each match and wraps only the first when several processes share the name.
 */
using System;
using System.Diagnostics;
using Obrotro.Sync.Unlink.Interfaces;
using log4net;

namespace Obrotro.Sync.Unlink.Wrappers
{
    public class ProcessManager : IProcessManager
    {
        public IProcessWrapper Start(string fileName)
        {
            try
            {
                // Process.Start can return null when no new process is started. ProcessWrapper
                // accepts a null process.
                return new ProcessWrapper(System.Diagnostics.Process.Start(fileName));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
            }
            return null;
        }
        private void Log(Process[] processes)
        {
            foreach (var proc in processes)
            {
                // Each name is read in its own try, so one process that cannot be read does not
                // stop the logging of the rest.
                try
                {
                    _logger.Info($"Process:[{proc.ProcessName}]");
                }
                catch (Exception e)
                {
                    _logger.Error(e.Message);
                    _logger.Error(e.StackTrace);
                }
            }
        }
        public IProcessWrapper GetByName(string procName)
        {
            try
            {
                var processes = Process.GetProcessesByName(procName);
                _logger.Info($"GetProcessesByName returned {processes.Length} processes:");
                Log(processes);
                if (processes.Length > 0)
                {
                    return new ProcessWrapper(processes[0]);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Field initializers run before the constructor, so the logger exists before Start or
        /// GetByName runs, even though it is declared last.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger("SyncUnlinkApp");
    }
}
