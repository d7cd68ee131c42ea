/*
 * Starts the tray monitor process. It first handles a restart hand-off from an older process,
 * picks the API domain and takes a per-user mutex so that only one instance runs; a second
 * instance just forwards its command-line arguments and exits. The first instance sets up logging,
 * probes the folder-length limit, creates a global close event and a local ready event, and wires
 * the shared event service, authentication, network monitor and sync engine into MainForm before
 * running the Windows Forms loop. The sync engine starts on a BackgroundWorker, and the process
 * exits with code 1 if that start fails. Arguments reach the running instance through a named pipe
 * only once the ready event is signaled, and a background thread shuts everything down when the
 * close event is signaled.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Obrotro.Sync.Service.Authentication;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan.Events.Models;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories;
using Obrotro.MeldaRix.GarsaVan.IPC;
using Obrotro.MeldaRix.GarsaVan.IPC.NamedPipe;
using Obrotro.MeldaRix.GarsaVan.Status.System.Services;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRixSync.Monitor.Properties;
using JalvaRa.Diagnostics;
using JalvaRa.Utils;
using SyncCommon;
using SyncCommon.Events.Utilities.Wpf;
using SyncCommon.Network;
using SyncCommon.Settings;
using SyncCommon.Utils;
using SyncCommon.Utils.Classes;
using Obrotro.MeldaRix.Sync.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Services;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using SyncCommon.SyncEngine.ENS;
using SyncEngineDirectAPI;

namespace Obrotro.MeldaRixSync.Monitor
{
    /// <summary>
    /// Instance fields hold the engine so that both the close-event thread and the worker
    /// completion handler can reach it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Recognized only as the first of exactly two arguments, and compared case-sensitively;
        /// see HandleRestartArguments.
        /// </summary>
        internal const string RESTART_ARGUMENT = "/restart";
        /// <summary>
        /// Prefix of the second restart argument and followed by the old process id, for example
        /// pid=4321.
        /// </summary>
        internal const string PID_ARGUMENT = "pid=";
        /// <summary>
        /// Milliseconds to wait for the old process, used once before killing it and once more
        /// after.
        /// </summary>
        private const int WAIT_FOR_OLD_PROCESS_TO_EXIT = 1000;

        /// <summary>
        /// Set by LaunchSyncEngine on the main thread and stopped later from the close-event
        /// thread.
        /// </summary>
        private SyncEngine _syncEngine;
        /// <summary>
        /// Written by the worker's DoWork and read in its completion handler; it keeps its false
        /// default if Start throws.
        /// </summary>
        private bool _syncEngineStarted;

        /// <summary>
        /// Windows Forms and the WebBrowser control need the UI thread to be a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Any exception escaping MainInner is caught and discarded here, so the process
                // ends without reporting it.
                new Program().MainInner(args);
            }
            catch (Exception)
            {
            }
        }

        private void MainInner(string[] args)
        {
            // Activate the code
            Divelements.WizardFramework.Wizard.ActivateProduct("YOUR_DIVELEMENTS_LICENSE_CODE");

            // A consumed restart pair must not be forwarded as commands, so args is emptied, which
            // makes both SendArgs calls return at once.
            if (HandleRestartArguments(args))
            {
                // We have just handled a restart command line.  Clear out the args collection.
                args = new string[0];
            }

            // Set the browser mode (WebBrowser control).
            WebpopInternetExplorerMode.SetUseCurrentIERegistryKey();

            // configure top level domain (zone)
            ControlPlaneCache.SetTopLevelDomainOverride(AppSettings.MeldaRix.DefaultTld);

            // If the domain for exchange makes sense in this context and isn't same as default then
            // set it.
            var domainForExchange = Settings.Options.DomainForExchange;
            // An empty value leaves in place the default top-level domain set just above.
            if (!string.IsNullOrEmpty(domainForExchange))
            {
                // The comparison ignores case, so a value that differs from the default only in
                // case causes no second override.
                if (!string.Equals(domainForExchange, AppSettings.MeldaRix.DefaultTld, StringComparison.OrdinalIgnoreCase))
                {
                    ControlPlaneCache.SetTopLevelDomainOverride(domainForExchange);
                }
            }

            // The name is keyed by user name, so each user gets one monitor instance.
            string mutexName = "MeldaRix-Monitor-" + System.Environment.UserName;
            using (Mutex mon = new Mutex(false, mutexName))
            {
                // WaitOne with a zero timeout returns immediately; false means another instance
                // owns the mutex, so this process forwards its arguments and exits without
                // creating any UI.
                if (!mon.WaitOne(0, false))
                {
                    SendArgs(args);
                    return;
                }

                // Remove appropriate command line stuff
                args = args.Where(arg => !arg.Equals("/launchedFromShortcut")).ToArray();

                // Being here means that only this instance is running.  There may or may
                // not have been a previous version running, but otherwise it's ok to start.

                // Initialize the logging and the trace infrastructure
                InitializeLogging("WinSync.log");
                // Probes the file system and stores the result in settings before any engine
                // component is created.
                SetWinMaxFolderLength();

                // Manual-reset event in the Global namespace, so another process can signal it to
                // ask this one to shut down; WaitForCloseEvent waits on it.
                using (
                    SecureEventWaitHandle syncCloseEvent = SecureEventWaitHandle.Create(
                        EventResetMode.ManualReset, "Global\\SyncCloseRequest"))
                {
                    // Same name that SendArgs and the worker completion handler open; SendArgs
                    // blocks until this event is signaled.
                    using (
                        SecureEventWaitHandle syncEngineInitEvent =
                            SecureEventWaitHandle.Create(EventResetMode.ManualReset,
                                "Local\\SyncEngineReadyEvent2"))
                    {
                        // If either event cannot be created, the UI is never started, and the
                        // mutex is released and the process ends.
                        if (!syncCloseEvent.IsAvailable)
                        {
                            Trace.WriteLine("SyncEngine unable to create sync close event.");
                        }
                        else if (!syncEngineInitEvent.IsAvailable)
                        {
                            Trace.WriteLine("SyncEngine unable to create ready event.");
                        }
                        else
                        {
                            // Runs on a background thread because SendArgs blocks until the ready
                            // event is signaled, and IsBackground lets the process exit even if
                            // that never happens.
                            Thread sendArgsThread = new Thread(() => SendArgs(args))
                            {
                                IsBackground = true
                            };
                            sendArgsThread.Start();

                            // One event service instance is shared by authentication, the network
                            // check, status transitions, the engine, DirectAPI and the form.
                            SyncEventService syncEventService = SyncEventServiceFactory.Create();
                            // The same headers object feeds both the client provider and the ENS
                            // reporter used by the self-induced event detector.
                            var apiCallHeaders = new ApiCallHeaders();
                            var meldaRixClientProvider = new MeldaRixClientProvider(apiCallHeaders);
                            SyncAuthenticationService syncAuthService =
                                SyncAuthenticationService.Create(syncEventService, meldaRixClientProvider);

                            var ensEventDetector = new SelfInducedEventDetector(apiCallHeaders.EnsReporter());

                            ApiTestUrl url = new ApiTestUrl(syncEventService);
                            AvailabilityMonitor networkMonitor = new AvailabilityMonitor(url);
                            SystemStatusTransitionManager systemStatusTransitionManager =
                                SystemStatusTransitionManagerFactory.Create(syncEventService, networkMonitor);
                            // Returns as soon as the engine is constructed; Start runs on a worker
                            // thread, so the engine may not be started yet when the form is
                            // created.
                            SyncEngine syncEngine = LaunchSyncEngine(networkMonitor, syncAuthService,
                                meldaRixClientProvider, syncEventService, ensEventDetector);
                            var directApi = new DirectAPI(syncEngine.SyncEngineService, syncEventService);

                            // Both calls must come before any control is created, because
                            // SetCompatibleTextRenderingDefault throws once a window exists.
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);
                            DispatcherHelper.Initialize();

                            MainForm form = new MainForm(syncCloseEvent, syncAuthService, meldaRixClientProvider,
                                directApi, syncEventService, systemStatusTransitionManager);
                            // This background thread blocks on the close event for the life of the
                            // process and then performs the orderly shutdown.
                            Thread closeEventThread = new Thread(() => WaitForCloseEvent(syncCloseEvent, form)) {IsBackground = true};
                            closeEventThread.Start();

                            // The listener is given the form and is disposed only after the
                            // message loop ends.
                            using (var listener = new IPCListener(form))
                            {
                                listener.Start();

                                // Blocks until the main form closes.
                                Application.Run(form);
                            }
                        }
                    }
                }

                // Released by the same thread that acquired it, since ReleaseMutex throws when
                // called from any other thread.
                mon.ReleaseMutex();
            }
        }

        /// <summary>
        /// Constructs the engine on the calling thread, starts it on a BackgroundWorker and returns
        /// it right away; the result of Start is kept in _syncEngineStarted for
        /// syncEngine_RunWorkerCompleted to check.
        /// </summary>
        private SyncEngine LaunchSyncEngine(AvailabilityMonitor networkMonitor,
            ISyncAuthenticationService authService, IMeldaRixClientProvider sfClientProvider,
            ISyncEventService eventService, SelfInducedEventDetector ensEventDetector)
        {
            // The sync engine must be started on a background worker thread or the UI will lock up.
            BackgroundWorker bgWorker = new BackgroundWorker();

            _syncEngine = new SyncEngine(networkMonitor, authService, sfClientProvider, eventService, ensEventDetector);
            // The BackgroundWorker captures any exception thrown by Start, so the flag keeps its
            // false default and the completion handler then exits the process.
            bgWorker.DoWork += delegate { _syncEngineStarted = _syncEngine.Start(); };
            bgWorker.RunWorkerCompleted += syncEngine_RunWorkerCompleted;

            bgWorker.RunWorkerAsync();

            return _syncEngine;
        }

        private void syncEngine_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            // Opens the ready event by name and returns it to non-signaled, so any SendArgs call
            // made afterwards blocks until the event is set again.
            using (SecureEventWaitHandle readyEvent = SecureEventWaitHandle.Open("Local\\SyncEngineReadyEvent2"))
            {
                if (readyEvent.IsAvailable)
                    readyEvent.Reset();
            }

            // A false result, or an exception thrown in Start, ends the whole process with exit
            // code 1.
            if (!_syncEngineStarted)
            {
                Trace.WriteLine("SyncEngine failed to start, closing application...");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Forwards arguments to the running instance over the named pipe; it is called by a second
        /// instance on its main thread and by the first instance on a background thread.
        /// </summary>
        private static void SendArgs(string[] args)
        {
            // With nothing to forward, the ready event is not even opened.
            if (args.Length == 0)
                return;

            using (
                SecureEventWaitHandle readyEvent = SecureEventWaitHandle.Open("Local\\SyncEngineReadyEvent2")
                )
            {
                // Acquire event, wait until it's triggered
                if (readyEvent.IsAvailable)
                {
                    // Waits with no timeout, so the calling thread blocks until the event is
                    // signaled.
                    readyEvent.WaitOne();
                    var procArgs = new ProcArgs {Args = args};

                    // The arguments are wrapped in ProcArgs and serialized to a string before they
                    // are sent.
                    string procArgsStr = Serializer.Serialize(procArgs);
                    var sender = new Sender(Constants.ArgListenerPipeName);
                    sender.Send(procArgsStr);
                }
                else
                {
                    Trace.WriteLine("Unable to send args to named pipe server, engine ready event unavailable");
                }
            }
        }
        /// <summary>
        /// Shutdown sequence run once the close event is signaled: hide the tray icon, shut down
        /// and stop the engine, log the exit, close the form, then exit with code 0; any exception
        /// ends this thread without finishing the sequence.
        /// </summary>
        private void WaitForCloseEvent(SecureEventWaitHandle closeSyncEvent, MainForm mainForm)
        {
            try
            {
                closeSyncEvent.WaitOne();
                closeSyncEvent.Dispose();
                // Invoke runs HideIcon on the UI thread and waits for it, because the form's
                // controls belong to that thread.
                mainForm.Invoke(new Action(mainForm.HideIcon));
                SFSUtils.ShutdownSyncEngine();
                _syncEngine.Stop();
                WriteEventLogEntry(mainForm);
                mainForm.Invoke(new MethodInvoker(mainForm.Close));
                // Ends the process even if other foreground threads are still running.
                Environment.Exit(0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes an informational entry to an event log named after the product, using the form's
        /// event id as the entry id; any failure is ignored.
        /// </summary>
        private static void WriteEventLogEntry(MainForm mainForm)
        {
            // Write out an event log entry that we are exiting.
            try
            {
                var eventLogApplicationName = $"{Resources.INITIALSETUP_MELDARIX_SYNC} Log";
                var eventLog = new EventLog
                {
                    Source = Resources.APPLICATION_CODE,
                    Log = eventLogApplicationName
                };
                eventLog.WriteEntry($"{Resources.INITIALSETUP_MELDARIX_SYNC} Exiting, process: {Process.GetCurrentProcess().Id}", EventLogEntryType.Information, mainForm.EventId);
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Configures FunctionTrace before it is first used in this method, then installs the API
        /// logger.
        /// </summary>
        private static void InitializeLogging(string logFileName)
        {
            // Initialize tracing
            string tracePath = !string.IsNullOrEmpty(Settings.Policy.LogPath) ? Settings.Policy.LogPath : AppSettings.User.LogPath;
            // A non-empty policy log path takes precedence over the user's log path, and the
            // maximum file size is cast to uint for the call.
            FunctionTrace.ConfigureTrace(AppSettings.User.LogLevel,
                                         tracePath,
                                         logFileName,
                                         Assembly.GetExecutingAssembly().GetName(),
                                         (uint)AppSettings.User.MaxLogFileSizeInMb,
                                         AppSettings.User.MaxNumOfLogsRetained,
                                         AppSettings.User.MaxNumOfZipLogs,
                                         null);

            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            trace.Log("Trace configured with maxLogFileSizeInMb: {0}, maxNumOfLogsRetained: {1}, maxNumOfZipsRetained: {2}",
                      AppSettings.User.MaxLogFileSizeInMb,
                      AppSettings.User.MaxNumOfLogsRetained,
                      AppSettings.User.MaxNumOfZipLogs);

            // Configure the MeldaRix API Tracer.
            MeldaRixApi.Logger = new ClientApiLogger(MethodBase.GetCurrentMethod());
            trace.Exit();
        }

        /// <summary>
        /// Returns true when args are exactly a restart pair such as /restart pid=4321, whether or
        /// not the pid parses and whether or not the old process could be stopped.
        /// </summary>
        private static bool HandleRestartArguments(string[] args)
        {
            bool found = false;

            if (args.Length == 2 && args[0] == RESTART_ARGUMENT && args[1].StartsWith(PID_ARGUMENT))
            {
                // For upgrade the client instance will send the /RESTART msg and pass it's own process
                // id so that we can properly terminate it before we do the upgrade.
                int pid;
                // A non-numeric pid skips the kill step, but the pair still counts as handled.
                if (int.TryParse(args[1].Substring(PID_ARGUMENT.Length), out pid))
                {
                    try
                    {
                        // We terminate the process id that was originally running (since it may have restarted itself) 
                        // so we only have to track the original instance to shut down.
                        Process p = Process.GetProcessById(pid);
                        // Waits up to 1000 ms for the old process to exit on its own; only if it
                        // is still running is it killed and then given up to another 1000 ms.
                        if (!p.HasExited && !p.WaitForExit(WAIT_FOR_OLD_PROCESS_TO_EXIT))
                        {
                            p.Kill();
                            if (!p.HasExited)
                            {
                                p.WaitForExit(WAIT_FOR_OLD_PROCESS_TO_EXIT);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                found = true;
            }


            return found;
        }

        /// <summary>
        /// Stores the measured limit and flags a change only when an earlier positive value exists
        /// and differs: an old value of 0 gives false, while old 248 and new 31732 give true.
        /// </summary>
        private void SetWinMaxFolderLength()
        {
            int oldLength = Settings.FileSystem.MaxFolderLength;
            var winMaxFolderLengthGetter = new WinMaxFolderLengthGetter();
            int currentLength = winMaxFolderLengthGetter.GetWinMaxFolderLength();

            Settings.FileSystem.MaxFolderLength = currentLength;
            Settings.FileSystem.MaxFolderLengthChanged = oldLength > 0 && currentLength != oldLength;
        }
    }
}
