/*
 * Hosts the sync engine process. The constructor builds a SyncEngineService from the injected
 * network, authentication, client, event and self-induced-event dependencies, and Start then runs
 * the engine's whole lifetime on the calling thread. Start installs process-wide exception
 * handlers, configures tracing on Mono, starts the service and an IPC Listener, and announces
 * readiness: a named event on Windows, the embedded Mono bridge otherwise. It then blocks until a
 * session-end callback or the named close-request event fires. Shutdown disposes the listener and,
 * on Mono only, stops the service, so on Windows Stop must be called separately.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JalvaRa.Diagnostics;          // FunctionTrace
using Obrotro.MeldaRix.GarsaVan.Utils;        // SFSUtils
using JalvaRa.SyncEngine;               // SfResult
using Obrotro.MeldaRix.GarsaVan;              // Listener
using JalvaRa.Utils;                // SecureEventWaitHandle
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using LogLevel = JalvaRa.Diagnostics.FunctionTraceLevel;
using System.Runtime.Serialization;
using SyncCommon.Network;
using static SyncCommon.Network.AvailabilityMonitor;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using JalvaRa;
using Obrotro.Sync.Service.Authentication;
using SyncCommon.SyncEngine.ENS;

namespace Obrotro.MeldaRix.ExternGarsaVan
{
    using Obrotro.MeldaRix.GarsaVan.OS;

    /// <summary>
    /// Exception whose only payload is the unsigned code passed to the constructor and exposed
    /// through Error; the base message is left at its default.
    /// </summary>
    public class SyncEngineException : Exception, ISerializable
    {
        #region ctor

        /// <summary>
        /// SyncEngineException
        /// </summary>
        /// <param name="errorCode"></param>
        public SyncEngineException(uint errorCode)
        {
            _errorCode = errorCode;
        }
        #endregion

        #region Error Code
        uint _errorCode;
        public uint Error
        {
            get
            {
                return _errorCode;
            }
        }
        #endregion
    }

    public class SyncEngine
    {
        #region private members
        #endregion

        #region public members

        /// <summary>
        /// Created once by the constructor and shared by Start, Stop and the Listener built inside
        /// Start, so every path drives the same service instance.
        /// </summary>
        public SyncEngineService SyncEngineService { get; private set; }

        #endregion

        #region constructor

        /// <summary>
        /// The client provider is used directly and is also wrapped in a MeldaRixApiProvider that
        /// shares the same self-induced event detector.
        /// </summary>
        public SyncEngine(AvailabilityMonitor networkMonitor, ISyncAuthenticationService authService, IMeldaRixClientProvider sfClientProvider, ISyncEventService eventService, SelfInducedEventDetector ensEventDetector)
        {            
            // Construction only wires objects together; nothing runs until Start calls
            // SyncEngineService.Start.
            SyncEngineService = new SyncEngineService(networkMonitor, authService, 
                                                      sfClientProvider, 
                                                      new MeldaRixApiProvider(sfClientProvider, ensEventDetector), 
                                                      eventService, 
                                                      ensEventDetector);
        }

        #endregion
        #region public methods

        /// <summary>
        /// Attached to AppDomain.UnhandledException by Start. It logs the exception type, message,
        /// source, sender and stack trace, and does the same for each inner exception of an
        /// AggregateException, before handing control to the platform-specific step below.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception) args.ExceptionObject;
            Trace.WriteLine(String.Format("UnhandledException: {0}, message={1}, Source={2} Sender={3}", e.GetType(), e.Message, e.Source, sender.ToString()), "Error");
            Trace.WriteLine(String.Format("Stacktrace {0}", e.StackTrace), "Error");
            Trace.WriteLine("UnhandledException is fatal!!! SyncEngine process stopped", "Error");

            if (e is AggregateException)
            {
                foreach (var ex in (e as AggregateException).InnerExceptions)
                {
                    Trace.WriteLine(String.Format("AggregateException: {0}, message={1}, Source={2} Sender={3}", ex.GetType(), ex.Message, ex.Source, sender.ToString()), "Error");
                    Trace.WriteLine(String.Format("Stacktrace {0}", ex.StackTrace), "Error");
                }
            }

            // Rethrow seems to be the only way to keep observing without taking down the process again:
            // https://stackoverflow.com/questions/847638/exceptions-in-net-tasks-being-swallowed-after-being-handled-by-unobservedtaskex
            if (SFSUtils.IsMono)
            {
                // On Mono the embedded host is notified of the failure and the exception is not
                // rethrown.
                Obrotro.MeldaRix.GarsaVan.Interop.Mono.EmbeddedComm_Engine.NotifyUnhandledException();
            }
            else
            {
                // Elsewhere the same exception object is thrown again from inside the handler;
                // throw e restarts its stack trace here, so the original trace survives only in
                // the log lines above.
                throw e;
            }
        }

        /// <summary>
        /// Attached to TaskScheduler.UnobservedTaskException. It logs the faulted task's exception
        /// and marks it observed, so the runtime's unobserved-exception policy does not escalate
        /// it.
        /// </summary>
        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Trace.WriteLine("TaskScheduler_UnobservedTaskException " + e.Exception);
            e.SetObserved();
        }

        /// <summary>
        /// ReadyEvent
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            // Set the timeout
            Obrotro.MeldaRix.Services.APIWrapper.HttpTimeoutMs = SyncCommon.Settings.AppSettings.Options.Timeout;

            // Create entry logger
            FunctionTrace entryTrace = null;
            // Start blocks until shutdown is requested. It returns false when a startup step fails
            // and true after a normal shutdown. It returns false after an exception is caught
            // below.
            try
            {
                // The shell icon-overlay call is Windows-only, so it is skipped under Mono.
                if (!SFSUtils.IsMono)
                {
                    JalvaRa.Interop.Windows.Shell32.SHLoadNonloadedIconOverlayIdentifiers();
                }
                // Both handlers are attached before any engine work, so exceptions from background
                // threads and faulted tasks started during startup are already logged.
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // Changed from code that was in GB2 that was used for both mono and windows
                // Initialize SyncEngine tracing on mono
                if (SFSUtils.IsMono)
                {
                    // Under Mono, a configured log directory that does not exist is replaced by
                    // String.Empty before being passed to ConfigureTrace, and the file name falls
                    // back to SyncEngine2.log when the setting is null or empty.
                    string logpath = SyncCommon.Settings.AppSettings.User.LogPath;
                    string logFile = SyncCommon.Settings.AppSettings.User.TraceLogFile;
                    if (!Directory.Exists(logpath))
                    {
                        logpath = String.Empty;
                    }

                    if (String.IsNullOrEmpty(logFile))
                    {
                        logFile = "SyncEngine2.log";
                    }

                    // The maximum log size setting is cast to uint; the retention counts for plain
                    // and zipped logs are passed through unchanged.
                    FunctionTrace.ConfigureTrace(SyncCommon.Settings.AppSettings.User.LogLevel, logpath, logFile, 
                        Assembly.GetExecutingAssembly().GetName(),
                        (uint) SyncCommon.Settings.AppSettings.User.MaxLogFileSizeInMb, 
                        SyncCommon.Settings.AppSettings.User.MaxNumOfLogsRetained, SyncCommon.Settings.AppSettings.User.MaxNumOfZipLogs, null);

                    // For mono the MeldaRix.Api.Client logger is piped into the FunctionTrace as well
                    MeldaRixApi.Logger = new ClientApiLogger(MethodBase.GetCurrentMethod());

                }
                // entryTrace stays null until this point, so the catch block below checks it
                // before logging failures from the earlier setup steps.
                entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());


                // Auto-reset event that the session-end delegate signals; it is one of the two
                // handles the main wait below watches.
                AutoResetEvent closeRequest = new AutoResetEvent(false);

                Obrotro.MeldaRix.GarsaVan.OS.SessionEventHandler sessionEndHandler = 
                    delegate (SessionEvents evt) { closeRequest.Set(); };

                // The Global\ prefix puts the named manual-reset event in the Windows global
                // namespace, so a process in any session can signal it by name to request
                // shutdown.
                string eventName = @"Global\SyncEngineCloseRequest2";
                // Create a close request manual event for this session.
                using (SecureEventWaitHandle closeRequestEvent = SecureEventWaitHandle.Create(EventResetMode.ManualReset,
                    eventName, entryTrace))
                {
                    // If the named event cannot be created, the engine refuses to start and
                    // returns false before any service work begins.
                    if (!closeRequestEvent.IsAvailable)
                    {
                        entryTrace.Error("Unable to create close request event.");
                        entryTrace.Exit();
                        return false;
                    }

                    // Everything from service start to shutdown runs only when the session
                    // listener accepts the handler; otherwise Start logs the failure and returns
                    // false.
                    if (SessionFactory.CreateSessionListener().SetHandler(sessionEndHandler))
                    {

                        // The Listener is constructed around this service, so a failed service
                        // start returns false before any listener exists.
                        SfResult result = SyncEngineService.Start();
                        if (result != SfResult.Success)
                        {
                            entryTrace.Error("Unable to start SyncEngineService. Error = {0}", result);
                            entryTrace.Exit();
                            return false;
                        }

                        // Create a connection listener to allow communication with GUI.
                        Listener listener = null;
                        // A SyncEngineException thrown by the Listener constructor is logged and
                        // swallowed, which leaves listener null.
                        try
                        {
                            listener = new Listener(SyncEngineService);
                        }
                        catch (SyncEngineException ex)
                        {
                            entryTrace.Error("Listener failed to instantiate.");
                            entryTrace.Except(ex);
                        }

                        // The result is preset to ListenerStartFailed so that a null listener
                        // takes the failure branch below. Example: the constructor throws,
                        // listener stays null, the result stays ListenerStartFailed, and Start
                        // returns false.
                        result = SfResult.ListenerStartFailed;
                        if (listener != null)
                        {
                            // Start listening for Named Pipe connections.
                            result = listener.Start();
                        }

                        if (result != SfResult.Success)
                        {
                            entryTrace.Error("Server listener failed to start. Error = {0}", result);
                            entryTrace.Exit();
                            return false;
                        }

                        // Notify all listeners that SyncEngine has started     
                        SyncEngineService.PublishEvent<SyncEngineInitializedEvent>(new SyncEngineInitializedEvent());

                        // Signal that the Sync Engine has finished its startup routine.
                        if (!SFSUtils.IsMono)
                        {
                            // On Windows the Local\ ready event is opened rather than created, so
                            // it must already exist in this session; if it cannot be opened, Start
                            // returns false.
                            using (SecureEventWaitHandle readyEvent = SecureEventWaitHandle.Open(@"Local\SyncEngineReadyEvent2", entryTrace))
                            {

                                if (!readyEvent.IsAvailable)
                                {
                                    return false;
                                }

                                readyEvent.Set();
                            }
                        }
                        else
                        {
                            // Notify EmbeddedComm_Engine that Engine is ready
                            Obrotro.MeldaRix.GarsaVan.Interop.Mono.EmbeddedComm_Engine.NotifyEngineReady();
                        }

                        // Block until we are told to shut down.
                        WaitHandle.WaitAny(new WaitHandle[] { closeRequest, closeRequestEvent.WaitHandle });

                        // Shut down the connection listener.
                        if (listener != null)
                        {
                            // Reached once either the session-end event or the named close-request
                            // event is signaled; the listener is disposed before the Mono-only
                            // service stop below.
                            entryTrace.Log("IPC Listener shutting down.");
                            listener.Dispose();
                            entryTrace.Log("IPC Listener shutdown.");
                        }
                        entryTrace.Log("Session is ending.");

                        // Stop the Sync Engine
                        if (SFSUtils.IsMono)
                        {
                            SyncEngineService.Stop();  // On windows this will be called from GB2's Sync Service when it recieves a shut down request
                            // ... From the service. This is so the service can initiate a "slow shutdown" of the engine through pause
                        }
                    }
                    else
                    {
                        entryTrace.Log("SessionListener failed to set the handler");
                        entryTrace.Exit();
                        return false;
                    }
                }

                // Normal shutdown path, reached only after the wait returns and the listener has
                // been handled.
                entryTrace.Exit();
                return true;
            }
            catch (Exception ex)
            {


                // Any exception from setup, startup or shutdown lands here; it is logged only if
                // tracing was entered, and Start then falls through to return false.
                if (entryTrace != null)
                {
                    entryTrace.Error("Unable to start SyncEngine.");
                    entryTrace.Except(ex);
                }
            }
            finally
            {
                // Runs on every exit path, including the early false returns, so the Mono host
                // always learns that the engine stopped.
                if (SFSUtils.IsMono)
                {
                    Obrotro.MeldaRix.GarsaVan.Interop.Mono.EmbeddedComm_Engine.NotifyEngineStopped();
                }
            }
            return false;
        }

        /// <summary>
        /// Delegates to the shared service; because Start stops the service only under Mono, this
        /// is the way to stop it on Windows.
        /// </summary>
        public void Stop()
        {
            this.SyncEngineService.Stop();
        }

        #endregion
    }
}
