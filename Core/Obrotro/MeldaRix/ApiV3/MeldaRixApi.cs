/*
 * Builds and configures the SDK client and runs call objects against it. Each ExecuteCall overload
 * validates the call, builds its query, tags it with the ApiUsage and executes it. It then
 * converts or transfers the result, and on success hands the call to LogSuccessfulCall, which
 * registers any expected change notification with the event detector. When the client is
 * redirected to another domain, credentials for the new host are added before the redirect
 * proceeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using Obrotro.Sync.Service.Authentication;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Extensions.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Downloaders;
using MeldaRix.Api.Client.Transfers.Uploaders;
using JalvaRa.API;
using JalvaRa.Network;
using SyncCommon.Settings;
using SyncCommon.SyncEngine.ENS;

namespace Obrotro.MeldaRix.ApiV3
{
    /// <summary>
    /// Wraps one MeldaRix client: every call is parameter-checked first, SDK exceptions are mapped
    /// to ApiError values rather than thrown, and successful calls that cause a change notification
    /// are registered as expected.
    /// </summary>
    public class MeldaRixApi
    {
        public const string AnonymousSubdomain = "g";
        public const string SecureSubdomain = "secure";

        /// <summary>
        /// Keys for the client capability map built in BuildMeldaRixClientConfiguration; both keys
        /// map to the same array.
        /// </summary>
        private const string ConnectorSF = "sf";
        private const string ConnectorRZ = "ProxyService";
        private readonly IInternalMeldaRixClient _sfClient;
        private readonly ApiUsage _apiUsage;
        /// <summary>
        /// Bound to the client's base URI. It turns exceptions from any stage of a call into
        /// ApiError values.
        /// </summary>
        private readonly ExceptionMapper _exceptionMapper;
        /// <summary>
        /// May be null, as with the string-based constructor; expectations are then skipped.
        /// </summary>
        private readonly SelfInducedEventDetector _ensEventDetector;

        /// <summary>
        /// 150 * 1000 ms is 150 seconds, assigned to the configuration's HttpTimeout.
        /// </summary>
        private const int HttpTimeOutInSDK = 150 * 1000; // in ms

        /// <summary>
        /// Builds its own client from the subdomain and control plane with no event detector, so no
        /// notifications are registered as expected.
        /// </summary>
        public MeldaRixApi(string subdomain, string apiCP, ApiUsage apiUsage) : this(CreateDefaultMeldaRixClient(subdomain, apiCP), null, apiUsage)
        {
        }

        public MeldaRixApi(IInternalMeldaRixClient sfClient, SelfInducedEventDetector ensEventDetector, ApiUsage apiUsage)
        {
            _sfClient = sfClient;
            _ensEventDetector = ensEventDetector;
            _apiUsage = apiUsage;
            _exceptionMapper = new ExceptionMapper(sfClient.BaseUri);
            // Hooks domain changes so that each redirect reported to this handler gets credentials
            // before the request follows it.
            sfClient.AddChangeDomainHandler((request, redirect) => OnRedirect(_sfClient, request, redirect));
        }

        private static InternalMeldaRixClient CreateDefaultMeldaRixClient(string subdomain, string apiCP)
        {
            var configuration = BuildMeldaRixClientConfiguration();
            // The base URL puts the subdomain in front of the control-plane host and appends
            // /sf/v3.
            return new InternalMeldaRixClient(string.Format("https://{0}.{1}/sf/v3", subdomain, apiCP), configuration);
        }

        public static Configuration BuildMeldaRixClientConfiguration()
        {
            // Starts from the SDK defaults and adds tool identity, the current UI culture, proxy
            // settings, a logger and the HTTP timeout.
            var config = Configuration.Default();
            config.ToolName = Tool.GetToolId();
            config.ToolVersion = Tool.GetVersionString();
            config.UserAgent = Tool.GetUserAgentString();
            config.SupportedCultures = new [] { CultureInfo.CurrentUICulture };
            // One array holding a single default-valued element is shared by both connector keys.
            var configCapabilities = new ClientCapability[1];
            config.ClientCapabilities = new Dictionary<string, IEnumerable<ClientCapability>> {{ConnectorSF, configCapabilities}, {ConnectorRZ, configCapabilities} };
            config.ProxyConfiguration = new ProxyConfiguration().GetProxy();
            // A Logger assigned beforehand replaces the default. Otherwise the default logger
            // records errors, warnings and informational messages.
            if (Logger != null)
            {
                config.Logger = Logger;
            }
            else
            {
                config.Logger.LogLevel = global::MeldaRix.Api.Client.Logging.LogLevel.Error | global::MeldaRix.Api.Client.Logging.LogLevel.Informational |
                    global::MeldaRix.Api.Client.Logging.LogLevel.Warning;
            }
            config.HttpTimeout = HttpTimeOutInSDK;
            return config;
        }

        /// <summary>
        /// Read only when a configuration is built, so it must be set before the client is created
        /// to take effect.
        /// </summary>
        public static global::MeldaRix.Api.Client.Logging.ILogger Logger;

        private static EventHandlerResponse OnRedirect(IMeldaRixClient apiClient, HttpRequestMessage request, Redirection redirect)
        {
            // Credentials are registered first so the redirected request can authenticate at the
            // new host.
            AddCredentialsForRedirection(apiClient, redirect.Uri);
            return EventHandlerResponse.Redirect(redirect);
        }

        private static void AddCredentialsForRedirection(IMeldaRixClient apiClient, Uri redirectedTo)
        {
            // Only the host is kept. A redirect to port 8443 with a path still registers
            // credentials for https and that host on the default port.
            var baseUrl = new Uri("https://" + redirectedTo.Host);
            // Zone settings take precedence. Without an entry for the target, the process's
            // default network credentials are used.
            var credentials = Settings.Zones.GetCredentialsForZone(redirectedTo) ?? CredentialCache.DefaultNetworkCredentials;
            // The same credentials are offered under four schemes, so they are available whichever
            // of these the host asks for.
            apiClient.AddCredentials(baseUrl, "NTLM", credentials);
            apiClient.AddCredentials(baseUrl, "Kerberos", credentials);
            apiClient.AddCredentials(baseUrl, "Negotiate", credentials);
            apiClient.AddCredentials(baseUrl, "Basic", credentials);
        }

        public void AddCredentialsForRedirection(Uri redirectedTo)
        {
            // Lets callers register credentials for a host on this instance's client ahead of any
            // redirect.
            AddCredentialsForRedirection(_sfClient, redirectedTo);
        }

        public ApiResponse<SyncModel> ExecuteCall<ApiModel, SyncModel>(IApiCall<ApiModel, SyncModel> call) where ApiModel : class
        {
            ApiError validationError;
            // A validation failure returns without sending any request.
            if (!ValidateApiCall(call, out validationError))
            {
                return ApiResponse.Err<SyncModel>(validationError);
            }

            try
            {
                var query = call.Query(_sfClient).WithApiUsage(_apiUsage);
                // The start time is taken after the query is built, so the reported window spans
                // execution and result conversion.
                var callExecutionStarted = DateTimeOffset.Now;
                var apiResponse = query.Execute();
                var syncResponse = call.Result(apiResponse);
                LogSuccessfulCall(call, callExecutionStarted, DateTimeOffset.Now);
                return ApiResponse.Success(syncResponse);
            }
            catch (Exception ex)
            {
                // Any exception from building, executing, converting or logging is returned as a
                // mapped error rather than thrown.
                return ApiResponse.Err<SyncModel>(_exceptionMapper.HandleApiException(ex));
            }
        }

        public ApiResponse<SyncModel> ExecuteCall<ApiModel, SyncModel>(ITransferApiCall<ApiModel, SyncModel> call) where ApiModel : class
        {
            ApiError validationError;
            if (!ValidateApiCall(call, out validationError))
            {
                return ApiResponse.Err<SyncModel>(validationError);
            }

            try
            {
                var query = call.Query(_sfClient).WithApiUsage(_apiUsage);
                var callExecutionStarted = DateTimeOffset.Now;
                var apiResponse = query.Execute();
                // The transfer runs inside the timed window and the try block, so transfer
                // failures, including cancellation, also become error responses.
                var syncResponse = call.Transfer(_sfClient, apiResponse);
                LogSuccessfulCall(call, callExecutionStarted, DateTimeOffset.Now);
                return ApiResponse.Success(syncResponse);
            }
            catch (Exception ex)
            {
                return ApiResponse.Err<SyncModel>(_exceptionMapper.HandleApiException(ex));
            }
        }

        public ApiResponse ExecuteCall(IApiCall call)
        {
            ApiError validationError;
            if (!ValidateApiCall(call, out validationError))
            {
                return ApiResponse.Err(validationError);
            }

            try
            {
                var query = call.Query(_sfClient).WithApiUsage(_apiUsage);
                var callExecutionStarted = DateTimeOffset.Now;
                // Result-less calls only execute; success is reported without data.
                query.Execute();
                LogSuccessfulCall(call, callExecutionStarted, DateTimeOffset.Now);
                return ApiResponse.Success();
            }
            catch (Exception ex)
            {
                return ApiResponse.Err(_exceptionMapper.HandleApiException(ex));
            }
        }

        private bool ValidateApiCall(IApiCallBase call, out ApiError error)
        {
            // The client is checked before the call's parameters.
            if (_sfClient == null)
            {
                error = new ApiError { Code = ApiErrorCode.ApiClientInternalError, Message = "Failed to build api client" };
                return false;
            }

            try
            {
                if (!call.ValidateParameters())
                {
                    // Failed validation uses the call's parameter summary as the message. For
                    // example, a bulk download with no files yields BadParameters with its
                    // ParametersToString text.
                    error = new ApiError { Code = ApiErrorCode.BadParameters, Message = call.ParametersToString() };
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An exception thrown during validation is reported as an internal client error
                // rather than as bad parameters.
                error = new ApiError { Code = ApiErrorCode.ApiClientInternalError, Message = string.Format("Error validating parameters: {0} {1}", call.ParametersToString(), ex.Message) };
                return false;
            }

            error = ApiError.None;
            return true;
        }

        private void LogSuccessfulCall(IApiCallBase call, DateTimeOffset callExecutionStarted, DateTimeOffset callExecutionEnded)
        {
            // Runs only after a successful call, only for calls that implement ITriggersEnsEvent,
            // and only when a detector was supplied.
            if (call is ITriggersEnsEvent && _ensEventDetector != null)
            {
                var expectedEvent = ((ITriggersEnsEvent)call).ExpectedEvent(callExecutionStarted, callExecutionEnded);
                _ensEventDetector.Expect(expectedEvent);
            }
        }
    }

}
