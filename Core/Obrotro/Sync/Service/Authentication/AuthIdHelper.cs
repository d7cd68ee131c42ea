/*
 * Fetches the current session's auth ID from the API using an OAuth token. The constructor builds
 * a client aimed at the token's subdomain and API control plane and attaches the token's
 * credentials. GetAuthId then requests the session ID and retries transient failures through
 * RetryCheck with a delay between attempts. Any exception that escapes is logged, and the method
 * returns null.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client;
using JalvaRa.Diagnostics;

namespace Obrotro.Sync.Service.Authentication
{
    internal class AuthIdHelper : IAuthIdHelper
    {
        internal IInternalMeldaRixClient _sfClient;

        private static InternalMeldaRixClient CreateDefaultMeldaRixClient(string subdomain, string apiCP)
        {
            var config = DefaultMeldaRixClientConfigBuilder.GetMeldaRixClientConfiguration();
            return new InternalMeldaRixClient(string.Format(AuthenticationServiceConstants.BASE_URI_FORMAT, subdomain, apiCP),
                    config);
        }

        public AuthIdHelper(OAuthToken oAuthToken)
        {
            if (oAuthToken == null)
            {
                throw new ArgumentNullException("oAuthToken");
            }

            _sfClient = CreateDefaultMeldaRixClient(oAuthToken.Subdomain, oAuthToken.ApiControlPlane);
            _sfClient.AddOAuthCredentials(oAuthToken);
        }

        /// <summary>
        /// Callers can get null when an exception escaped the retry helper, or an empty string
        /// after a non-retryable failure or exhausted retries; both mean no auth ID.
        /// </summary>
        public async Task<string> GetAuthId()
        {
            string authId = null;
            var traceMethod = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                authId = await RetryGetAuthIdWhile();
            }
            catch (Exception ex)
            {
                traceMethod.Error("Getting the Auth ID had failed: " + ex.Message);
            }

            traceMethod.Exit();
            return authId;
        }

        /// <summary>
        /// Retries by recursion: previous-attempt counts 0, 1 and 2 may retry, but RetryCheck
        /// refuses at 3, so at most four requests are made. The request itself runs synchronously,
        /// and only the delay is awaited.
        /// </summary>
        private async Task<string> RetryGetAuthIdWhile(int previousAttempts = 0)
        {
            var traceMethod = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            traceMethod.Log("Previous Attempts: {0}", previousAttempts);

            var authId = string.Empty;
            var retry = false;
            try
            {
                authId = _sfClient.Sessions.Get()
                    .Select(session => session.Id)
                    .Execute().Id;
            }
            catch (Exception e)
            {
                retry = RetryCheck.ShouldRetry(e, previousAttempts);
                if (!retry)
                {
                    traceMethod.Error("Unable to retrieve AuthId: {0}", e.Message);
                }
            }

            if (retry)
            {
                await Task.Delay(AuthenticationServiceConstants.DELAY_BEFORE_RETRY);
                authId = await RetryGetAuthIdWhile(previousAttempts + 1);
            }
            traceMethod.Exit();
            return authId;
        }
    }
}
