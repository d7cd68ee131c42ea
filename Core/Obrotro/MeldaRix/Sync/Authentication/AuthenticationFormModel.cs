/*
 * Signs the user in either by silent integrated SAML or by an interactive webpop browser login,
 * and both paths end in an OAuth token handed to the form through OnOAuthTokenObtained.
 * Authenticate first decides, under a wait cursor, whether to try SAML. On first login it uses the
 * preconfigured settings, and on reauth it uses the last authenticated subdomain and control
 * plane. If SAML is not chosen, or is chosen but fails, the webpop starts; its result arrives
 * later through the Finished event, so that path returns before any token exists. Progress and
 * errors reach the user only through IAuthenticationForm callbacks.
 */
using System;
using System.Linq;
using System.Net;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace Obrotro.MeldaRix.Sync.Authentication
{

    public class AuthenticationFormModel
    {
        /// <summary>
        /// Compared as a substring of SSO info keys, not as an exact key.
        /// </summary>
        const string samlIntegratedSsoKey = "saml-adfs-integrated";
        /// <summary>
        /// Supplies the settings, the shared API client, logging and the web request factory, each
        /// read at the time it is needed.
        /// </summary>
        IAuthSettingsProvider appSettings;
        IAuthenticationForm authForm;
        public AuthenticationFormModel(IAuthenticationForm authenticationForm, IAuthSettingsProvider settingsProvider)
        {
            authForm = authenticationForm;
            appSettings = settingsProvider;
        }
        /// <summary>
        /// SAML is tried only when both the preconfigured subdomain and control plane are set;
        /// otherwise this returns false with samlAuth null and makes no network call.
        /// </summary>
        public bool UseSamlForFirstAuth(out SamlAuthentication samlAuth)
        {
            var preconfiguredSubdomain = appSettings.GetPreconfiguredSubdomain();
            var preconfiguredAppControlPlane = appSettings.GetPreconfiguredAppControlPlane();

            var useSaml = false;
            samlAuth = null;
            if (!string.IsNullOrEmpty(preconfiguredSubdomain)
                && !string.IsNullOrEmpty(preconfiguredAppControlPlane))
            {
                useSaml = ShouldAttemptSamlIntegrated(preconfiguredSubdomain, preconfiguredAppControlPlane, out samlAuth);
            }
            return useSaml;
        }

        /// <summary>
        /// Unlike first authentication, the last authenticated values are passed on unchecked, so
        /// an empty subdomain still reaches the SAML checks.
        /// </summary>
        public bool UseSamlForReauth(out SamlAuthentication samlAuth)
        {
            var lastAuthenticatedSubdomain = appSettings.GetLastAuthenticatedSubdomain();
            var lastAuthenticatedAppControlPlane = appSettings.GetLastAuthenticatedAppControlPlane();
            return ShouldAttemptSamlIntegrated(lastAuthenticatedSubdomain, lastAuthenticatedAppControlPlane, out samlAuth);
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that decides wins: a preconfigured
        /// SAML provider, then the AlwaysAttemptSamlIntegrated setting (null counts as false), then
        /// whether the server demands webpop, and last whether the subdomain's SSO info offers
        /// integrated SAML. The last two each make a web call.
        /// </summary>
        private bool ShouldAttemptSamlIntegrated(string subdomain, string appControlPlane, out SamlAuthentication samlAuth)
        {
            if (UsePreconfiguredSamlProvider(subdomain, out samlAuth)) { return true; }

            // AlwaysAttemptSamlIntegrated blindly chooses saml. This may not be appropriate for all deployments.
            if (appSettings.AlwaysAttemptSamlIntegrated() ?? false)
            {
                samlAuth = new SamlAuthentication(subdomain, appControlPlane, appSettings.GetWebRequestFactory());
                return true;
            }

            // A failed check counts as webpop required, so network errors here lead to the browser
            // login.
            if (WebpopLoginRequired(subdomain)) { samlAuth = null; return false; }
            return SupportsSamlIntegrated(subdomain, out samlAuth);
        }

        /// <summary>
        /// Needs only a provider and a subdomain. The control plane comes from settings or, when
        /// that is absent, from the subdomain's SSO info. A failed lookup is logged and returns
        /// false, letting the caller fall through to its remaining checks.
        /// </summary>
        private bool UsePreconfiguredSamlProvider(string subdomain, out SamlAuthentication samlAuth)
        {
            var samlProvider = appSettings.GetPreconfiguredSamlProvider();
            if (samlProvider.IsNullOrEmpty() || subdomain.IsNullOrEmpty())
            {
                samlAuth = null;
                return false;
            }

            // For SAML to succeed, a valid App Control Plane must be used. However, the App Control Plane
            // value is not required by the config file. If an ACP is provided, it is used.
            // Otherwise, the ACP for the specified subdomain is found via web request and used.
            var appControlPlane = appSettings.GetPreconfiguredAppControlPlane();
            if (appControlPlane.IsNullOrEmpty())
            {
                try
                {
                    appControlPlane = appSettings.GetGlobalMeldaRixClient().Accounts.GetSSOInfo((subdomain)).Execute().AppControlPlane;
                }
                catch (Exception e)
                {
                    appSettings.LogException(e);
                    samlAuth = null;
                    return false;
                }
            }

            samlAuth = new SamlAuthentication(subdomain, appControlPlane, appSettings.GetWebRequestFactory(), samlProvider);
            return true;
        }

        /// <summary>
        /// Any exception is logged and treated as true, which makes the caller skip SAML.
        /// </summary>
        private bool WebpopLoginRequired(string subdomain)
        {
            try
            {
                return appSettings.GetGlobalMeldaRixClient().Accounts.RequireWebPop(subdomain, null, false).Execute().RequireWebPop;
            } 
            catch (Exception e) 
            { 
                appSettings.LogException(e);
                return true;
            }
        }

        /// <summary>
        /// On success the SamlAuthentication uses the control plane returned in the SSO response.
        /// An exception from the SSO query is logged and leaves the result false with samlAuth
        /// null.
        /// </summary>
        private bool SupportsSamlIntegrated(string subdomain, out SamlAuthentication samlAuth)
        {
            var supportsSaml = false;
            samlAuth = null;
            var client = appSettings.GetGlobalMeldaRixClient();
            try
            {
                var ssoInfo = client.Accounts.GetSSOInfo(subdomain).Execute();
                // For example, a key of x-saml-adfs-integrated-y matches because Contains checks
                // for a substring.
                supportsSaml = ssoInfo.Info.Any(info => info.Key.Contains(samlIntegratedSsoKey));
                if (supportsSaml)
                {
                    samlAuth = new SamlAuthentication(subdomain, ssoInfo.AppControlPlane, appSettings.GetWebRequestFactory());
                }
            }
            catch (Exception e) { appSettings.LogException(e); }
            return supportsSaml;
        }

        public void DoFirstTimeAuthentication()
        {
            Authenticate(true);
        }

        public void DoReauthentication()
        {
            Authenticate(false);
        }

        /// <summary>
        /// The SAML decision runs inside a wait cursor scope because it may make several web calls.
        /// The login itself runs after that scope closes, since LoginWithSamlIntegrated sets its
        /// own cursors and the webpop waits on the user. A failed SAML login falls back to webpop
        /// with the same firstTime flag.
        /// </summary>
        private void Authenticate(bool firstTime)
        {
            bool tryIntegratedSaml;
            SamlAuthentication saml;

            using (authForm.SetWaitCursor())
            {
                if (firstTime)
                {
                    tryIntegratedSaml = UseSamlForFirstAuth(out saml);
                }
                else
                {
                    tryIntegratedSaml = UseSamlForReauth(out saml);
               }
            }

            if (tryIntegratedSaml)
            {
                if (!LoginWithSamlIntegrated(saml))
                {
                    LoginWithWebpop(firstTime);
                }
            }
            else
            {
                LoginWithWebpop(firstTime);
            }
        }

        /// <summary>
        /// Reports each stage to the form in turn: begin, the SAML assertion, then the OAuth token
        /// exchanged for it. It returns false on any failure so that Authenticate can fall back to
        /// webpop.
        /// </summary>
        private bool LoginWithSamlIntegrated(SamlAuthentication saml)
        {
            try
            {
                authForm.OnSamlBegin();
                SamlAuthenticationResponse samlResponse;
                using (authForm.SetWaitCursor())
                {
                    // Blocks on the task using the current user's default network credentials.
                    // Because .Result wraps failures in AggregateException, the first catch
                    // unwraps InnerException before reporting.
                    samlResponse = saml.GetSamlToken(CredentialCache.DefaultNetworkCredentials).Result;
                }
                authForm.OnSamlSuccess(samlResponse);

                OAuthToken oauthToken;
                using (authForm.SetWaitCursor())
                {
                    oauthToken = GetTokenFromSamlAssertion(samlResponse);
                }
                // false marks a token that came from the SAML path; the webpop path passes true.
                authForm.OnOAuthTokenObtained(oauthToken, false);
                return true;
            }
            catch (AggregateException e)
            {
                authForm.OnSamlFailure(e.InnerException);
                return false;
            }
            catch (Exception e)
            {
                authForm.OnSamlFailure(e);
                return false;
            }
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription when the same webpop
        /// control is reused, so one finished login is not handled twice. The browser session is
        /// cleared before navigation starts.
        /// </summary>
        private void LoginWithWebpop(bool firstTime)
        {
            var webpop = authForm.ActivateWebpopControl();
            webpop.ClearSession();
            IWebpop webpopObj = webpop;
            webpopObj.Finished -= webpop_Finished;
            webpopObj.Finished += webpop_Finished;
            if (firstTime)
            {
                webpop.StartFirstAuth(appSettings);
            }
            else
            {
                webpop.StartReauth(appSettings);
            }
        }

        /// <summary>
        /// Runs when the webpop reports completion, possibly long after LoginWithWebpop returned,
        /// and detaches itself first. On success the authorization code is exchanged for a token,
        /// and any exception from that exchange is reported as a webpop failure. An unsuccessful
        /// result is reported with a message built from the OAuth error code and description.
        /// </summary>
        private void webpop_Finished(object sender, WebpopFinishedEventArgs e)
        {
            if (sender is IWebpop)
            {
                var webpop = (IWebpop)sender;
                webpop.Finished -= webpop_Finished;
            }

            if (e.Success)
            {
                try
                {
                    authForm.OnWebpopSuccess(e.AuthCode);
                    OAuthToken oauthToken;
                    using (authForm.SetWaitCursor())
                    {
                        oauthToken = GetTokenFromAuthCode(e.AuthCode);
                    }
                    authForm.OnOAuthTokenObtained(oauthToken, true);
                }
                catch (Exception exc)
                {
                    authForm.OnWebpopFailure(exc);
                }
            }
            else
            {
                authForm.OnWebpopFailure(new Exception(string.Format("OAuth error: {0} {1}", e.Error.Error, e.Error.ErrorDescription)));
            }
        }

        /// <summary>
        /// Builds a new OAuthService on each call from the shared client and the configured OAuth
        /// client id and secret.
        /// </summary>
        private OAuthService GetOAuthService()
        {
            return new OAuthService(appSettings.GetGlobalMeldaRixClient(), appSettings.OAuthClientId, appSettings.OAuthClientSecret);
        }

        private OAuthToken GetTokenFromAuthCode(OAuthAuthorizationCode authCode)
        {
            var authCodeQuery = GetOAuthService().GetAuthorizationCodeForTokenQuery(authCode);
            return authCodeQuery.Execute();
        }

        /// <summary>
        /// Also sends the preconfigured SAML provider, which may be null or empty when SAML was
        /// chosen by one of the other checks.
        /// </summary>
        private OAuthToken GetTokenFromSamlAssertion(SamlAuthenticationResponse samlResponse)
        {
            var tokenQuery = GetOAuthService().GetExchangeSamlAssertionForOAuthTokenQuery(
               samlResponse.SamlToken,
               samlResponse.Subdomain,
               samlResponse.AppControlPlane,
               appSettings.GetPreconfiguredSamlProvider());

            return tokenQuery.Execute();
       }
    }
}
