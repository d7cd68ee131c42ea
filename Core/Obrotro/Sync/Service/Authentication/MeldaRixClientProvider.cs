/*
 * Keeps one shared API client and hands it to callers, either right away through TryGet or by
 * awaiting GetMeldaRixClient. UpdateMeldaRixClient rebuilds the shared Config, creates a client
 * for the given session ID, subdomain and API control plane, and publishes it. The client is built
 * with the ApiCallHeaders instance passed to the constructor. Clear unsets the held value. If a
 * new client cannot be built, the previously held value is left unchanged.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using JalvaRa.Diagnostics;
using JalvaRa.Utils;

namespace Obrotro.Sync.Service.Authentication
{
    /// <summary>
    /// Holds the current client. Callers of GetMeldaRixClient wait until UpdateMeldaRixClient
    /// sets one.
    /// </summary>
    public class MeldaRixClientProvider : IMeldaRixClientProvider, IMeldaRixClientUpdater
    {
        private readonly ApiCallHeaders _headers;
        /// <summary>
        /// Replaced on every update, so each client is built with the configuration current at that
        /// moment.
        /// </summary>
        private Configuration Config;

        /// <summary>
        /// UpdateMeldaRixClient sets this value and Clear unsets it. TryGet reads it without
        /// waiting, while GetMeldaRixClient awaits it.
        /// </summary>
        internal readonly AwaitableValue<IInternalMeldaRixClient> _awaitableClient =
            new AwaitableValue<IInternalMeldaRixClient>();

        public MeldaRixClientProvider(ApiCallHeaders headers)
        {
            _headers = headers;
            InitializeConfig();
        }

        /// <summary>
        /// Does not wait; returns false while no client is set.
        /// </summary>
        public bool TryGet(out IInternalMeldaRixClient sfClient)
        {
            sfClient = null;
            if (_awaitableClient.ImmediateValue != null)
            {
                sfClient = _awaitableClient.ImmediateValue;
            }
            return sfClient != null;
        }

        public async Task<IInternalMeldaRixClient> GetMeldaRixClient()
        {
            return await _awaitableClient.Value;
        }

        private void InitializeConfig()
        {
            Config = DefaultMeldaRixClientConfigBuilder.GetMeldaRixClientConfiguration();
        }

        /// <summary>
        /// Returns null instead of throwing when construction or attaching the session ID fails,
        /// and logs the error.
        /// </summary>
        private IInternalMeldaRixClient CreateMeldaRixClient(string authId, string subdomain, string apiControlPlane)
        {
            var traceMethod = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            SyncMeldaRixClient sfClient = null;

            try
            {
                // The base URI fills BASE_URI_FORMAT with the subdomain, then the control plane.
                // AuthIdHelper and the global client use the same pattern.
                sfClient = new SyncMeldaRixClient(string.Format(AuthenticationServiceConstants.BASE_URI_FORMAT, subdomain, apiControlPlane),
                    _headers, Config);
                // The session ID is attached as the SFAPI_AuthId cookie on the client's base
                // address.
                sfClient.AddAuthenticationId(sfClient.BaseUri,
                    authId,
                    "",
                    "SFAPI_AuthId");
            }
            catch (Exception ex)
            {
                traceMethod.Error(string.Format("Unable to create MeldaRixClient: {0}", ex.Message));
                traceMethod.Except(ex);
            }
            finally
            {
                traceMethod.Exit();
            }
            return sfClient;
        }

        public void UpdateMeldaRixClient(string authId, string subdomain, string apiControlPlane)
        {
            var traceMethod = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            // Rebuilds the configuration so that each new client picks up the current proxy and
            // culture settings.
            InitializeConfig();
            var sfClient = CreateMeldaRixClient(authId, subdomain, apiControlPlane);
            // When creation fails, nothing is set, so whatever value was held before stays as it
            // was.
            if (sfClient != null)
            {
                traceMethod.Log("Setting MeldaRixClient value");
                _awaitableClient.Set(sfClient);
            }

            traceMethod.Exit();
        }

        public void Clear()
        {
            var traceMethod = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            _awaitableClient.Unset();
            traceMethod.Exit();
        }
    }
}
