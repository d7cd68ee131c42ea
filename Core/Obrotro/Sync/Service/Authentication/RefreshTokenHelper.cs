/*
 * Refreshes an OAuth token held in a ServiceToken, retrying transient failures through RetryCheck.
 * RefreshToken returns a new ServiceToken built from the refreshed OAuth token. It returns null
 * when the input is null or the refresh fails, and exceptions are logged rather than thrown.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using JalvaRa.Diagnostics;

namespace Obrotro.Sync.Service.Authentication
{
    internal class RefreshTokenHelper : IRefreshTokenHelper
    {
        public async Task<ServiceToken> RefreshToken(IOAuthService oAuthService, ServiceToken serviceToken)
        {
            var traceMethod = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            OAuthToken oAuthToken = null;
            if (serviceToken != null)
            {
                try
                {
                    oAuthToken = await RetryRefreshWhile(oAuthService, serviceToken.OaToken);
                }
                catch (Exception ex)
                {
                    traceMethod.Error("Refreshing token had failed: " + ex.Message);
                }
                finally
                {
                    traceMethod.Exit();
                }
            }

            // The new ServiceToken takes its expiry from the refreshed token, and its AuthId is
            // left unset.
            return oAuthToken == null ? null : new ServiceToken(oAuthToken);
        }

        /// <summary>
        /// Returns null rather than throwing when an exception isn't retryable or the attempts run
        /// out; for example, previousAttempts 3 makes RetryCheck refuse, which ends the recursion.
        /// </summary>
        private async Task<OAuthToken> RetryRefreshWhile(IOAuthService oAuthService, OAuthToken oAuthToken,
            int previousAttempts = 0)
        {
            OAuthToken returnToken = null;
            var retry = false;
            try
            {
                returnToken = oAuthService.GetRefreshOAuthTokenQuery(oAuthToken).Execute();
            }
            catch (Exception e)
            {
                retry = RetryCheck.ShouldRetry(e, previousAttempts);
            }

            if (retry)
            {
                await Task.Delay(AuthenticationServiceConstants.DELAY_BEFORE_RETRY);
                returnToken = await RetryRefreshWhile(oAuthService, oAuthToken, previousAttempts + 1);
            }

            return returnToken;
        }
    }
}
