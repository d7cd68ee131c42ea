/*
 * Runs the sync engine's REST v3 calls for one sync job: each API method is executed, any
 * exception is turned into an error code on the shared API wrapper, and that code is then mapped
 * to a result value or a failure handler. Construction prepares the job by resolving its zone if
 * that has not been done. It also registers this device with the server when the device has no ID
 * or is not yet ready for remote wipe. The error-code predicates read _apiWrapper's Success,
 * ErrorCode, ErrorMessage and InnerException, so they only mean something right after a call.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading;
using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using MeldaRix.Api.Client.Exceptions;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using JalvaRa.Utils;
using SyncCommon.Settings;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class RestV3Helper : APIHelper
    {
        /// <summary>
        /// Supplies the sync-enabled flag and the SyncEnabledLock used when reporting that sync is
        /// off.
        /// </summary>
        private readonly SyncUserCapabilitiesManager _userCapabilitiesManager;

        public RestV3Helper(SyncJob job, IMeldaRixApiProvider sfApiProvider, SyncUserCapabilitiesManager userCapabilitiesManager, SyncEngineService syncEngineService, ISyncEventPublisher eventPublisher, ApiUsage apiUsage, bool bSkipErrorRetryHandlers = false)
            : base(job, syncEngineService, eventPublisher)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _result = SfResult.Success;
            _bValidateAuthIdMode = false;
            _bRapidInstantiationMode = false;
            _userCapabilitiesManager = userCapabilitiesManager;
            // The wrapper starts with the job's current proxy URI, and SetJobZone replaces it once
            // the zone is known.
            _apiWrapper = new RestV3Wrapper(sfApiProvider, job.ZkProxyUri, apiUsage);
            trace.Log(String.Format("Logging in to jobID = {0}, bSkipErrorHandlers = {1}", job.Id, bSkipErrorRetryHandlers));
            trace.Log("Log path {0}, folderId {1}", job.LocalFolderPath, job.FolderId);
            // Error and retry handlers stay enabled for the setup calls below whatever the caller
            // asked, and the requested value is applied in the finally block.
            _bSkipErrorRetryHandlers = false;

            try
            {
                trace.Log("zkProxyUri: {0} for job {1}", job.ZkProxyUri, job.Id);
                if (!job.CheckedJobZone)
                {
                    // Resolves the job's zone through the normal Invoke path with retry, and
                    // SetJobZone marks the job as checked only when the lookup succeeds.
                    Invoke(() =>
                    {
                        SetJobZone();
                    },
                    retry: true);
                    trace.Log("zkProxyUri is set to: {0} for job {1}", job.ZkProxyUri, job.Id);
                }

                string defaultDeviceId = Settings.Device.ID;
                // Registration runs when there is no stored device ID or when the device has not
                // yet been marked ready for remote wipe.
                if (String.IsNullOrEmpty(defaultDeviceId) || !Settings.Device.IsRemoteWipeReady)
                {
                    MeldaRixApi api;
                    if (!sfApiProvider.TryGet(apiUsage, out api))
                    {
                        trace.Error("Failed to get MeldaRixApi");
                        // Without an API instance the device cannot be registered, so this is
                        // reported as an authentication failure and the constructor returns,
                        // though the finally block still runs.
                        HandleAuthFailure();
                        return;
                    }
                    var userById = api.ExecuteCall(new UserGetCurrentCall());
                    if (userById.IsError)
                    {
                        trace.Error("Failed to retrieve user ID");
                        return;
                    }
                    string userId = userById.Value.UserId;
                    var response = api.ExecuteCall(
                        new DeviceRegisterCall()
                        {
                            CurrentUserId = userId,
                            DeviceId = defaultDeviceId,
                            DeviceName = JalvaRa.Utils.Utils.GetUserFriendlyMachineName(),
                            SyncVersion = Tool.GetToolId()
                        });

                    if (!response.IsError)
                    {
                        // The server may return a different ID from the one sent, and that ID
                        // replaces the stored one so later wipe checks use it.
                        if (defaultDeviceId != response.Value.DeviceId)
                        {
                            defaultDeviceId = response.Value.DeviceId;
                            trace.Log("Registered device as id {0}", defaultDeviceId);
                            Settings.Device.ID = defaultDeviceId;
                        }
                        Settings.Device.IsRemoteWipeReady = true;
                    }
                    else
                    {
                        // A failed registration is logged but does not stop construction, and
                        // IsRemoteWipeReady stays false so the next helper tries again.
                        trace.Error("Failed to register device, continuing {0} {1}", response.Error.CodeString,
                            response.Error.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during setup is logged and swallowed, so construction still
                // completes.
                trace.Error(string.Format("Exception in constructor: {0}",e.Message));
                trace.Except(e);
            }
            finally
            {
                // Checked on every exit path, including the early returns above, so a job whose
                // sync is off gets reported and its wrapper marked failed.
                if (IsSyncDisabled())
                {
                    HandleSyncNotEnabledFailureRestV3();
                }

                _bSkipErrorRetryHandlers = bSkipErrorRetryHandlers;
                trace.Exit();
            }
			
        }

        #region API Wrapper Methods

		/// <summary>
		/// Records the exception as an AuthFailed error, so InvokeCore's IsAuthFailed check sends
		/// it to HandleAuthFailure.
		/// </summary>
		private void HandleOAuthFailure(OAuthException oex)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Highest);
            trace.Error("OAuthError = {0}", oex.Error);
            trace.Except(oex);
            _apiWrapper.Success = false;
            _apiWrapper.ErrorCode = Enum.GetName(typeof(ApiErrorCode), ApiErrorCode.AuthFailed);
            _apiWrapper.ErrorMessage = oex.Message;
            _apiWrapper.InnerException = oex;
            trace.Exit();
        }

        // For RestV3 for each method that only has one task, we should consider the api instance to be specific for that task
        // and retry with the same API rather than getting another api instance and then failing.
        protected override void CallAPIMethod(APIMethod method)
        {
            CallAPIMethodWithRetry(method, true);
        }
        /// <summary>
        /// Runs the method and turns any exception into error fields on _apiWrapper instead of
        /// letting it escape; the exception is SyncJobHaltedException, which must reach the caller.
        /// A WebException gets one more attempt when retry is true, and the second attempt passes
        /// retry false, so a repeated WebException is recorded as a Network error.
        /// </summary>
        protected void CallAPIMethodWithRetry(APIMethod method, bool retry)
        {
            try
            {
                method();
            }
            catch (Exception e)
            {
                // Exceptions raised to stop syncing - must rethrow to maintain functionality
                if (e is SyncJobHaltedException)
                {
                    throw;
                }
                
                // NOTE: add handled exceptions to the list in order of likelihood if the list is getting long
                if (e is OAuthException)
                {
                    HandleOAuthFailure(e as OAuthException);
                }
                else if (e is WebException)
                {
                    if (retry)
                    {
                        //not enough time passes to retry, sleeps on a small random number to ensure a new Session Variable is generated
                        Thread.Sleep(new Random(DateTime.Now.Millisecond).Next(20));
                        CallAPIMethodWithRetry(method, retry:false);
                        // The nested call has already recorded its own outcome, so returning here
                        // keeps this frame from overwriting it.
                        return;
                    }

                    // Track failure
                    _apiWrapper.Success = false;
                    _apiWrapper.ErrorCode = Enum.GetName(typeof(ApiErrorCode), ApiErrorCode.Network);
                    _apiWrapper.ErrorMessage = "Unhandled v3 WebException: " + e;
                    _apiWrapper.InnerException = e;
                }
                else
                {
                    // Track failure
                    _apiWrapper.Success = false;
                    _apiWrapper.ErrorCode = "NON-WASABI";
                    _apiWrapper.ErrorMessage = "Unhandled v3 exception: " + e;
                    _apiWrapper.InnerException = e;
                }
            }
        }

        private void HandleSyncNotEnabledFailureRestV3()
        {
            // Checked again under the poll's lock: a poll that has enabled sync again since the
            // caller's check must not be followed by this report.
            lock (_userCapabilitiesManager.SyncEnabledLock)
            {
                if (IsSyncDisabled())
                    HandleSyncNotEnabledFailure();
            }
            // Track failure
            _apiWrapper.Success = false;
            // ServerBusy is set even when the re-check under the lock found sync enabled again, so
            // the current call is still seen as failed.
            _apiWrapper.ErrorCode = Enum.GetName(typeof(ApiErrorCode), ApiErrorCode.ServerBusy);
        }

        /// <summary>
        /// Runs one API method and classifies the outcome. When sync is off the method is not
        /// called at all, and the ServerBusy failure is returned without the classification below.
        /// Otherwise a failure is matched against the error codes in the written order, and only
        /// the first match acts. Auth, zone-logon and maintenance failures go to their handlers;
        /// ServerBusy, Internal and Network go to HandleNetworkFailure with the caller's retry
        /// flag. The rest set _result, with Failure for anything unmatched. Success is read after
        /// the handlers run.
        /// </summary>
        protected override bool InvokeCore(APIMethod method, bool retry = true)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Highest);
            if (IsSyncDisabled())
            {
                HandleSyncNotEnabledFailureRestV3();
                trace.Exit();
                return _apiWrapper.Success;
            }
            CallAPIMethod(method);

            if (!_apiWrapper.Success)
            {
                trace.Error("v3 api failed with code {0} and message: {1}", _apiWrapper.ErrorCode, _apiWrapper.ErrorMessage);
                if (_apiWrapper.InnerException != null)
                {
                    if (_apiWrapper.InnerException is ODataException)
                    {
                        trace.Error("ODataException with code: {0}", (_apiWrapper.InnerException as ODataException).Code);
                    }
                    trace.Except(_apiWrapper.InnerException);
                }

                if (IsAuthFailed())
                {
                    HandleAuthFailure();
                }
                else if (IsZoneLogonFailed())
                {
                    HandleZoneLogonFailure();
                }
                else if (IsAccountMaintenance())
                {
                    HandleAccountMaintenance();
                }
                else if (IsServiceUnavailable())
                {
                    HandleNetworkFailure(method, retry);
                }
                else if (IsServerError())
                {
                    HandleNetworkFailure(method, retry);
                }
                else if (IsNetworkFailed())
                {
                    HandleNetworkFailure(method, retry);
                }
                else if (IsAccessDenied())
                {
                    _result = SfResult.AccessDenied;
                }
                else if (IsNotAllowed())
                {
                    _result = SfResult.IsNotAllowed;
                }
                else if (IsTargetNotFound())
                {
                   _result = SfResult.FileNotFound;
                }
                else if (IsCICOConflict())
                {
                    _result = SfResult.CICOConflict;
                }
                else if (IsMaxFileSizeExceeded())
                {
                    _result = SfResult.MaxFileSizeExceeded;
                }
                else if (IsOperationCancelled())
                {
                    _result = SfResult.OperationCancelled;
                }
                else
                {
                    _result = SfResult.Failure;
                }
            }
            trace.Exit();
            return _apiWrapper.Success;
        }

        protected bool IsNotAllowed()
        {
            return IsApiErrorCode(ApiErrorCode.NotAllowed);
        }

        protected override bool IsTargetNotFound()
        {
            return IsApiErrorCode(ApiErrorCode.TargetNotFound);
        }

        /// <summary>
        /// Compares the wrapper's ErrorCode with the enum member's name, ignoring case, so
        /// ErrorCode "network" matches ApiErrorCode.Network. ErrorCode is dereferenced, so it must
        /// be set before any of these predicates runs.
        /// </summary>
        protected bool IsApiErrorCode(ApiErrorCode errorCode)
        {
            return _apiWrapper.ErrorCode.Equals(Enum.GetName(typeof(ApiErrorCode), errorCode), StringComparison.OrdinalIgnoreCase);
        }

        protected override bool IsNetworkFailed()
        {
            return IsApiErrorCode(ApiErrorCode.Network);
        }

        protected override bool IsAccessDenied()
        {
            return IsApiErrorCode(ApiErrorCode.AccessDenied);
        }

        protected override bool IsAuthFailed()
        {
            return IsApiErrorCode(ApiErrorCode.AuthFailed);
        }

        protected override bool IsOperationCancelled()
        {
            return IsApiErrorCode(ApiErrorCode.Cancelled);
        }

        protected override bool IsAccountMaintenance()
        {
            return IsApiErrorCode(ApiErrorCode.Maintenance);
        }

        /// <summary>
        /// Reads the live flag from the capabilities manager, so its answer can change between the
        /// checks in the constructor, InvokeCore and HandleSyncNotEnabledFailureRestV3.
        /// </summary>
        protected override bool IsSyncDisabled()
        {
            return !_userCapabilitiesManager.GetEnableSync();
        }

        /// <summary>
        /// This helper never reports a main-app refresh or too many failed logins: both predicates
        /// always return false.
        /// </summary>
        protected override bool IsMainAppRefreshed()
        {
            return false;
        }

        protected override bool IsTooManyFailedLogin()
        {
            return false;
        }

        protected bool IsServerError()
        {
            return IsApiErrorCode(ApiErrorCode.Internal);
        }

        protected override bool IsServiceUnavailable()
        {
            return IsApiErrorCode(ApiErrorCode.ServerBusy);
        }

        protected bool IsZoneLogonFailed()
        {
            return IsApiErrorCode(ApiErrorCode.LogonFailed);
        }

        protected bool IsCICOConflict()
        {
            return IsApiErrorCode(ApiErrorCode.CICOConflict);
        }

        protected override bool IsMaxFileSizeExceeded()
        {
            return IsApiErrorCode(ApiErrorCode.TransferSizeExceeded);
        }

        /// <summary>
        /// Asks the server for wipe tokens for the stored device ID, and if any come back the first
        /// one is saved to settings and true is returned. Exceptions are logged and treated as no
        /// wipe pending.
        /// </summary>
        public override bool IsRemoteWipePending()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool pending = false;

            try
            {
                var deviceId = Settings.Device.ID;
                var wipeTokens = _apiWrapper.CheckWipe(String.Empty, String.Empty, deviceId);
                pending = wipeTokens.Count > 0;
                if (pending)
                {
                    trace.Log("Remote wipe pending for device. Wipe token is {0}", wipeTokens[0]);
                    Settings.Device.WipeToken = wipeTokens[0];
                }
            }
            catch(Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return pending;
        }

        /// <summary>
        /// Detects a failed name lookup by the start of the error message, ignoring case; an empty
        /// or null message counts as no.
        /// </summary>
        protected override bool IsRemoteNameNotResolved()
        {
            return !string.IsNullOrEmpty(_apiWrapper.ErrorMessage) && _apiWrapper.ErrorMessage.StartsWith("The remote name could not be resolved", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the ZoneLoginFailed result and stops there in validate-auth-ID or
        /// rapid-instantiation mode. Otherwise it publishes the restricted-zone event with the
        /// failed request URI and pauses the engine internally.
        /// </summary>
        protected void HandleZoneLogonFailure()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Highest);
            _result = SfResult.ZoneLoginFailed;

            if ((_bValidateAuthIdMode || _bRapidInstantiationMode))
            {
                trace.Exit();
                return;
            }

            // InnerException must be a WebAuthenticationException here, because any other value
            // makes this cast or the RequestUri read throw.
            var webAuthExRequestUri = (((WebAuthenticationException)_apiWrapper.InnerException)).RequestUri;
            trace.Log(FunctionTraceLevel.Normal, $"Publishing RestrictedZoneAuthenticationFailureEvent with webAuthExRequestUri: {webAuthExRequestUri.ToString()}, job.ZkProxyUri: {_job.ZkProxyUri} ");
            _eventPublisher.Publish(new RestrictedZoneAuthenticationFailureEvent(webAuthExRequestUri.ToString()));
            _syncEngineService.InternalPause();
            trace.Exit();
        }

        /// <summary>
        /// Looks up the job's zone and proxy URI by folder ID and stores them on the job, marking
        /// the job checked only on success.
        /// </summary>
        private void SetJobZone()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Highest);
            if (_job.CheckedJobZone)
            {
                return;
            }
            
            var zoneInfo = (_apiWrapper as RestV3Wrapper).GetZoneInfo(_job.FolderId);
            if (_apiWrapper.Success)
            {
                _job.ZkProxyUri = zoneInfo.ZKProxyUri;
                _job.Zone = zoneInfo.Zone;
                _job.CheckedJobZone = true;
                (_apiWrapper as RestV3Wrapper).SetZkProxyUri(_job.ZkProxyUri);
            }
            else if (IsTargetNotFound())
            {
                trace.Error("Root folder is not found or the zone is unavailable: {0}", _apiWrapper.ErrorMessage);
                // A missing root folder or unavailable zone is logged and cleared from Success, so
                // the caller does not treat it as a failed call. CheckedJobZone stays false, so a
                // later helper looks again.
                _apiWrapper.Success = true;
            }
            else
            {
                // Other errors keep Success false, so the caller's error handling still sees them.
                trace.Error("Error code: {0} Error message: {1}", _apiWrapper.ErrorCode, _apiWrapper.ErrorMessage);
            }
            trace.Exit();
        }
            
        #endregion
    }
}
