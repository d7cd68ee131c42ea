/*
 * Holds process-wide constants and settings-derived values, and the abstract APIHelper through
 * which remote calls are made and their failures handled. Globals reads the case-sensitivity
 * option when the class is first used, picks the file-name string comparison from it, and chooses
 * the app code by platform. APIHelper exposes the wrapped APIWrapper's last outcome and leaves
 * invocation and error classification to subclasses. Its shared handlers record an SfResult,
 * publish a state event and pause the engine, and HandleNetworkFailure also retries the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Obrotro.MeldaRix.GarsaVan.Utils;
using MeldaRix.Api.Client.Models;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using LogLevel = JalvaRa.Diagnostics.FunctionTraceLevel;

namespace Obrotro.MeldaRix.GarsaVan
{
    /// <summary>
    /// Globals
    /// </summary>
    public static class Globals
    {        
        #region private members
        internal const string VersionCode = "03241060";

        #endregion

        #region internal members
        internal static readonly String DefaultWindowsAppId = "garsavan.1017";
        internal static readonly String DefaultMacAppId = "GarsaVanStatus_1.0";
        internal static readonly String DefaultAppName = "MeldaRix Sync";
        internal static readonly String SFPrimeFilename = "";
        internal static readonly String SFPrimeExtension = ".syncdb";
        internal static readonly String SFPrimeExtensionRollbackJournal = ".syncdb-journal";
        internal static readonly String SFConfigFilename = "sfconfig.db"; // Must match Android
        /// <summary>
        /// Both comparison fields follow the FileSystemCaseSensitive setting as read at type
        /// initialization. With the setting off, "Report.txt" and "report.txt" compare equal; with
        /// it on, they differ. Neither field is recomputed if the setting changes later.
        /// </summary>
        internal static StringComparison FileSystemStringComparison = SyncCommon.Settings.AppSettings.Options.FileSystemCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        internal static IEqualityComparer<string> FileSystemStringComparer =
            SyncCommon.Settings.AppSettings.Options.FileSystemCaseSensitive
                ? StringComparer.Ordinal
                : StringComparer.OrdinalIgnoreCase;
                  
        internal const uint InvalidSyncJobId = 0;

        internal const int MaxFileNameLength = 180; // Shouldn't get bigger than 220.
        #endregion

        #region public members

        public static AppCodes AppCode
        {
            // Evaluated on every read; Mono maps to GarsaVanForMac and everything else to
            // GarsaVan.
            get { return SFSUtils.IsMono ? AppCodes.GarsaVanForMac : AppCodes.GarsaVan; }
        }
        #endregion
    }

    /// <summary>
    /// Derived classes must assign _apiWrapper before API, Success, ErrorCode, ErrorMessage or
    /// InnerException is read, because the constructor does not set it and those properties read it
    /// directly.
    /// </summary>
    internal abstract class APIHelper
    {
        public delegate void APIMethod();
        #region Members
        protected Obrotro.MeldaRix.Services.APIWrapper _apiWrapper;
        protected SfResult _result;
        protected SyncJob _job;
        protected SyncEngineService _syncEngineService;
        protected Events.Services.Interfaces.ISyncEventPublisher _eventPublisher;

        /// <summary>
        /// Mode flags under derived-class control. Validate-auth mode suppresses events and pausing
        /// in the auth, sync-disabled and network handlers, while rapid-instantiation mode is
        /// checked only in HandleAuthFailure. The skip flag makes HandleNetworkFailure return
        /// without checking the network or retrying.
        /// </summary>
        protected bool _bValidateAuthIdMode;
        protected bool _bRapidInstantiationMode;

        protected bool _bSkipErrorRetryHandlers;
        #endregion

        #region Properties
        public Obrotro.MeldaRix.Services.APIWrapper API { get { return _apiWrapper; } }

        /// <summary>
        /// Reports the wrapper's last outcome; HandleAuthFailure forces it to false regardless of
        /// what the call returned.
        /// </summary>
        public bool Success { get { return _apiWrapper.Success; } }

        public string ErrorCode { get { return _apiWrapper.ErrorCode; } }

        public string ErrorMessage { get { return _apiWrapper.ErrorMessage; } }

        public Exception InnerException { get { return _apiWrapper.InnerException; } }

        /// <summary>
        /// Written by the Handle methods; HandleRemoteNameNotResolved and HandleAccountMaintenance
        /// leave it unchanged.
        /// </summary>
        public SfResult Result { get { return _result; } }
        #endregion    

        #region Constructor
        /// <summary>
        /// APIHelper
        /// </summary>
        /// <param name="job"></param>
        /// <param name="syncEngineService"></param>
        protected APIHelper(SyncJob job, SyncEngineService syncEngineService, Events.Services.Interfaces.ISyncEventPublisher eventPublisher)
        {
            _job = job;
            _syncEngineService = syncEngineService;
            _eventPublisher = eventPublisher;
        }
        #endregion


        #region Methods
        abstract protected bool IsNetworkFailed();
        abstract protected bool IsAccessDenied();
        abstract protected bool IsAuthFailed();
        abstract protected bool IsMainAppRefreshed();
        abstract protected bool IsTooManyFailedLogin();
        abstract protected bool IsSyncDisabled();
        abstract protected bool IsAccountMaintenance();
        abstract protected bool IsMaxFileSizeExceeded();
        abstract protected bool IsServiceUnavailable();
        abstract protected bool IsTargetNotFound();
        abstract public bool IsRemoteWipePending();
        abstract protected bool IsOperationCancelled();
        abstract protected bool IsRemoteNameNotResolved();

        /// <summary>
        /// Performs one raw call of the delegate; HandleNetworkFailure calls it directly for each
        /// retry attempt.
        /// </summary>
        abstract protected void CallAPIMethod(APIMethod method);

        /// <summary>
        /// Invoke
        /// </summary>
        /// <param name="method"></param>
        /// <param name="retry"></param>
        /// <returns></returns>
        public bool Invoke(APIMethod method, bool retry = true)
        {
            // Behaviour depends entirely on the subclass's InvokeCore, including whether it routes
            // failures to the handlers below.
            return InvokeCore(method, retry);
        }

        /// <summary>
        /// InvokeCore
        /// </summary>
        /// <param name="method"></param>
        /// <param name="retry">This parameter regulate if we need to retry if something wrong with the network connection</param>
        /// <returns></returns>
        protected abstract bool InvokeCore(APIMethod method, bool retry = true);

        /// <summary>
        /// The result ends as AccessDenied, or as RemoteWipePending when a wipe is pending, because
        /// HandleRemoteWipe overwrites it. In validate-auth or rapid-instantiation mode, no expiry
        /// event is published and the engine is not paused.
        /// </summary>
        protected void HandleAuthFailure()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _result = SfResult.AccessDenied;
            _apiWrapper.Success = false;

            if(IsRemoteWipePending())
            {
                // Account is no longer valid on the Meldarix.
                this.HandleRemoteWipe();

                entryTrace.Exit();
                return;
            }

            if (_bValidateAuthIdMode || _bRapidInstantiationMode)
            {
                entryTrace.Exit();
                return;
            }

            _eventPublisher.Publish<Events.Models.State.Authentication.MeldaRixAuthIdExpiredEvent>
                (new Events.Models.State.Authentication.MeldaRixAuthIdExpiredEvent());

            _syncEngineService.InternalPause();

            entryTrace.Exit();
        }

        /// <summary>
        /// Only validate-auth mode suppresses the sync-disabled event and the pause here;
        /// rapid-instantiation mode does not.
        /// </summary>
        protected void HandleSyncNotEnabledFailure()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _result = SfResult.SyncNotEnabled;

            if (_bValidateAuthIdMode)
            {
                entryTrace.Exit();
                return;
            }

            _eventPublisher.Publish<Events.Models.State.Account.SyncDisabledForMeldaRixAccountEvent>
                (new Events.Models.State.Account.SyncDisabledForMeldaRixAccountEvent());

            _syncEngineService.InternalPause();
            entryTrace.Exit();
        }

        /// <summary>
        /// Returns with NetworkFailed when validating, when retry handlers are skipped, or when
        /// retry is false. Returns with NetworkUnavailable, also copied to the job, when no
        /// connection is reported. Otherwise it sleeps one NetworkFailureRetryInterval and retries
        /// until the call succeeds (Success), fails on auth (via HandleAuthFailure), fails another
        /// way (OperationFailed), loses the network, or the job's StopSyncing flag throws
        /// SyncJobHaltedException to the caller.
        /// </summary>
        protected void HandleNetworkFailure(APIMethod method, bool retry = true)
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _result = SfResult.NetworkFailed;

            if (_bValidateAuthIdMode)
            {
                entryTrace.Exit();
                return;
            }

            if(_bSkipErrorRetryHandlers)
            {
                entryTrace.Exit();
                return;
            }

            // Checked before any sleep, so an offline machine returns at once instead of blocking
            // the calling thread for a retry interval.
            if(!_syncEngineService.NetworkIsAvailable())
            {
                entryTrace.Log("No internet connnection; skip retry.");
                _result = SfResult.NetworkUnavailable;
                _job.ErrorResult = SfResult.NetworkUnavailable;
                entryTrace.Exit();
                return;
            }

            if (!retry)
            {
                return;
            }            

            // Wait and try to reconnect.
            Thread.Sleep(SyncCommon.Settings.AppSettings.Options.NetworkFailureRetryInterval);

            int RetryTimeTotal = SyncCommon.Settings.AppSettings.Options.NetworkFailureRetryInterval;

            while (true)
            {
                entryTrace.Log("Retry API method until the job is in state paused, error or deleted");

                // Stop API if the user paused the job.
                if (_job.StopSyncing)
                {
                    entryTrace.Log("Throwing job halted exception");
                    throw new SyncJobHaltedException();
                }

                CallAPIMethod(method);

                if (_apiWrapper.Success)
                {
                    entryTrace.Log("Network recovered.");
                    _result = SfResult.Success;
                    break;
                }

                entryTrace.Error(String.Format("API method failed: {0}, ErrorCode: {1}", _apiWrapper.ErrorMessage, _apiWrapper.ErrorCode));

                // An auth failure during retry ends the loop; HandleAuthFailure may further change
                // the result to RemoteWipePending.
                if (IsAuthFailed())
                {
                    HandleAuthFailure();
                    break;
                }
                else if (IsNetworkFailed())
                {
                    
                    if (!_syncEngineService.NetworkIsAvailable())
                    {
                        entryTrace.Log("No internet connnection; skip retry.");
                        _result = SfResult.NetworkUnavailable;
                        _job.ErrorResult = SfResult.NetworkUnavailable;
                        entryTrace.Exit();
                        return;
                    }
                    else if (IsRemoteNameNotResolved())
                    {
                        // Publishes the client-update event and pauses the engine, but the loop
                        // keeps going and retries after the next sleep.
                        HandleRemoteNameNotResolved();
                    }

                    Thread.Sleep(SyncCommon.Settings.AppSettings.Options.NetworkFailureRetryInterval);
                    RetryTimeTotal += SyncCommon.Settings.AppSettings.Options.NetworkFailureRetryInterval;
                    if (RetryTimeTotal >= SyncCommon.Settings.AppSettings.Options.NetworkFailureRetryInterval)
                    {
                        RetryTimeTotal = 0;
                    }
                }
                else
                {
                    // Any error that is neither auth nor network ends retrying with no further
                    // handling.
                    _result = SfResult.OperationFailed;
                    break;
                }
            }

            entryTrace.Exit();
        }

        /// <summary>
        /// Leaves _result unchanged, so inside the retry loop it stays NetworkFailed.
        /// </summary>
        protected void HandleRemoteNameNotResolved()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), LogLevel.Info);
            entryTrace.Log(LogLevel.Trace, "Signal to reset api client,  pause sync until reset completes. ");
            _eventPublisher.Publish<Events.Models.State.Network.MeldarixClientUpdateNeededEvent>
                (new Events.Models.State.Network.MeldarixClientUpdateNeededEvent());
            _syncEngineService.InternalPause();
            entryTrace.Exit();
        }

        /// <summary>
        /// Checks none of the mode flags, so the wipe event and the pause always happen.
        /// </summary>
        public void HandleRemoteWipe()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _result = SfResult.RemoteWipePending;

            // Takeing sync down.
            _eventPublisher.Publish<Events.Models.State.Life.SyncRemoteWipingEvent>(new Events.Models.State.Life.SyncRemoteWipingEvent());

            this._syncEngineService.InternalPause();

            entryTrace.Exit();
        }

        /// <summary>
        /// Publishes the wrapper's current error message with the maintenance event, so the message
        /// reflects the most recent call; _result is not changed.
        /// </summary>
        public void HandleAccountMaintenance()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                //Old comments from Windows code:
                //This won't go through health because it is getting pushed down as an "event".
                this._eventPublisher.Publish<Events.Models.State.Account.MeldaRixAccountMaintenanceStartedEvent>
                    (new Events.Models.State.Account.MeldaRixAccountMaintenanceStartedEvent(_apiWrapper.ErrorMessage));

                this._syncEngineService.InternalPause();
            }
            finally
            {
                entryTrace.Exit();
            }
        }

        #endregion
    }
}
