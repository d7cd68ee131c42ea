/*
 * Command-line tool that unlinks the sync account, optionally after a Yes/No confirmation, closing
 * a running sync process first and restarting it afterwards when /restart is given. Main builds a
 * timestamped log file name before fetching the logger, routes Trace output into log4net through
 * LogTraceListener, then runs the unlink steps inside one try block. The exit code is 0 on
 * success, when sync is not configured, or when the user declines; the failing step's numeric
 * value on UnlinkException; and -1 on any other exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using Obrotro.Sync.Unlink.Exceptions;
using Obrotro.Sync.Unlink.Wrappers;
using log4net;
using Trace = System.Diagnostics.Trace;

namespace Obrotro.Sync.Unlink
{
    using System.Configuration;
    using System.Reflection;
    using System.Windows.Forms;

    internal class Program
    {
        private const String LogFileBaseName = "SyncUnlink";
        private const String LogPathKeyName = "LogPath";
        private const String LocalAppConfigFileName = "MeldaRixSync.exe";

        /// <summary>
        /// Command-line options:
        ///  /restart - Restart Sync after unlinking account
        ///  /prompt - Display confirmation dialog
        /// </summary>
        private static int Main(string[] args)
        {
            var logFileName = CreateLogFileName();

            // Stored as a global log4net property before the logger is fetched, so log4net
            // configuration that refers to LogName sees the computed path.
            GlobalContext.Properties["LogName"] = logFileName;

            var logger = LogManager.GetLogger("SyncUnlinkApp");

            // Hook up log4net as a trace listener model exceptions to various dependencies will get logged
            Trace.Listeners.Add(new LogTraceListener(logger));
            Trace.AutoFlush = true;

            var restartSync = false;
            var promptUser = false;

            // Flags are matched exactly and case-sensitively, so "/Restart" is not recognised;
            // unknown arguments are ignored and repeated flags have no extra effect.
            foreach (var item in args)
            {
                if (item == @"/restart")
                {
                    restartSync = true;
                }

                if (item == @"/prompt")
                {
                    promptUser = true;
                }
            }
            
            logger.Info(String.Format("Restart Sync: {0}", restartSync));
            logger.Info(String.Format("Display Prompt: {0}", promptUser));
            var result = 0;
            try
            {
                // First check to see if Sync is even configured, if not, just quit
                if (SyncUnlink.IsConfigured() == false)
                {
                    logger.Info("Sync is not configured, just return");
                    return 0;
                }

                if (promptUser)
                {
                    if (MessageBox.Show(SyncUnlinkApp.Properties.Resources.UnlinkAccountConfirmation,
                            SyncUnlinkApp.Properties.Resources.ProductName, MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) == DialogResult.No)
                    {
                        logger.Info("User selecting 'No' on confirmation prompt");
                        return 0;
                    }
                }

                var syncHandler = new SyncProcessHandler(new SystemEventWrapper(), new ProcessManager());

                // Captured before closing so the later restart decision reflects the state at the
                // start; with /restart but sync not running, sync is not started.
                var syncIsRunning = syncHandler.IsSyncRunning;

                if (syncIsRunning)
                {
                    logger.Info("Sync is running, need to close process");
                    syncHandler.Close();
                }

                SyncUnlink.Unlink(logger);

                if (restartSync && syncIsRunning)
                {
                    logger.Info("Restarting the Sync process");
                    syncHandler.StartSync();
                }
            }
            catch (UnlinkException syncException)
            {
                logger.Error(string.Format("Error while unlinking account: {0}", syncException.Step));
                // The enum value of the step that failed becomes the process exit code.
                result = (int)syncException.Step;
            }
            catch (Exception exception)
            {
                logger.Error("Error encountered:", exception);
                result = -1;
            }
            finally
            {
                // Runs on every exit path, including the early returns for an unconfigured sync
                // and a declined prompt, so buffered log output is flushed.
                LogManager.Shutdown();
            }

            return result;
        }

        #region Logging

        /// <summary>
        /// Opens the sync app's config as an exe configuration located next to this assembly.
        /// Returns the raw inner XML of the LogPath value, null if that setting is absent, and an
        /// empty string when the userSettings group or the section is missing or anything throws.
        /// </summary>
        private static string GetLogPathFromSyncAppConfig()
        {
            try
            {
                var sectionGroup = ConfigurationManager
                    .OpenExeConfiguration(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),LocalAppConfigFileName)).SectionGroups["userSettings"];

                if (sectionGroup != null)
                {
                    var section =
                        sectionGroup.Sections[
                            "Obrotro.MeldaRixSync.Monitor.Properties.Settings"] as ClientSettingsSection;
                    if (null != section)
                    {
                        var settingsElement = section.Settings.Get(LogPathKeyName);
                        return settingsElement?.Value.ValueXml.InnerXml;
                    }
                }
            }
            catch (Exception)
            {
            }

            return String.Empty;
        }

        private static string GetLogFilePath()
        {
            var path = GetLogPathFromSyncAppConfig();

            // Null and empty both mean no usable configured path, so the temp-based folder is
            // used.
            if (String.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetTempPath(), "MeldaRix");
            }

            // If the directory cannot be created, logs go directly into the temp directory
            // instead.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                    path = Path.GetTempPath();
                }
            }

            return path;
        }

        private static string CreateLogFileName()
        {
            var path = GetLogFilePath();

            var now = DateTime.Now;

            // Produces SyncUnlink_ followed by the year-month-day and hour-minute-second, using
            // hyphens so the name contains no colons; two runs started in the same second get the
            // same name.
            var fileName = String.Format("{0}_{1:yyyy-MM-dd}_{2:HH-mm-ss}.log", LogFileBaseName, now, now);

            return Path.Combine(path, fileName);
        }

        #endregion Logging
    }

    /// <summary>
    /// Sends every Trace Write and WriteLine to the logger at Info level, so trace output from
    /// dependencies lands in the same log. Partial Write calls become separate entries rather than
    /// being joined into one line.
    /// </summary>
    public class LogTraceListener : TraceListener
    {
        private readonly ILog _logger;

        public LogTraceListener(ILog logger)
        {
            this._logger = logger;
        }

        public override void Write(String message)
        {
            _logger.Info(message);
        }

        public override void WriteLine(String message)
        {
            _logger.Info(message);
        }
    }
}
