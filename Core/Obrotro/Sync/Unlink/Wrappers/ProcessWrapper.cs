/*
 * Wraps a Process that may be null and turns failures into logged results instead of exceptions. A
 * null process counts as not running and as already exited, and its Path is null. Terminate kills
 * the process and swallows any error. SyncProcessHandler relies on these results to choose between
 * waiting and killing.
 */
using System;
using System.Diagnostics;
using Obrotro.Sync.Unlink.Interfaces;
using log4net;

namespace Obrotro.Sync.Unlink.Wrappers
{
    public class ProcessWrapper : IProcessWrapper
    {
        private readonly Process _process;
        private readonly ILog _logger = LogManager.GetLogger("SyncUnlinkApp");

        public ProcessWrapper(Process process)
        {
            _process = process;
        }

        public void Terminate()
        {
            try
            {
                _process?.Kill();
            }
            catch(Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
            }
        }

        public bool IsRunning()
        {
            try
            {
                // HasExited throws InvalidOperationException when no process is associated. That
                // case is logged at Info and treated as not running.
                return _process != null && !_process.HasExited;
            }
            catch (InvalidOperationException ioe)
            {
                _logger.Info(ioe);
                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
                return false;
            }
        }

        public string Path
        {
            get
            {
                try
                {
                    // Reading MainModule can throw, for instance when access to the process is
                    // denied, and then the result is an empty string. A null process gives null
                    // instead.
                    return _process?.MainModule.FileName;
                }
                catch (Exception e)
                {
                    _logger.Error(e.Message);
                    _logger.Error(e.StackTrace);
                }
                return string.Empty;
            }
        }

        public bool WaitForExit()
        {
            if (_process == null)
            {
                return true;
            }

            try
            {
                // The wait is skipped for a process that has already exited. Otherwise the code
                // waits up to 5000 ms, then reports HasExited.
                if (!_process.HasExited)
                {
                    _process.WaitForExit((int)TimeSpan.FromSeconds(5).TotalMilliseconds);
                }

                return _process.HasExited;
            }
            catch (ArgumentException e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
                // An ArgumentException counts as exited. Any other error returns false, which
                // makes SyncProcessHandler.Close kill the process.
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
                return false;
            }
        }
    }
}
