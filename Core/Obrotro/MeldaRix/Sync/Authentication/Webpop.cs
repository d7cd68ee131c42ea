using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    /// <summary>
    /// Drives the browser login and raises Finished once with either an authorization code or an
    /// error.
    /// </summary>
    public class Webpop : IWebpop
    {
        static readonly string anonSubdomain = "secure";
        static readonly string defaultAppControlPlane = "meldarix.com";
        static readonly string finishUrlFormat = "https://{0}.{1}/oauth/oauthcomplete.aspx";
        static readonly string authCodeResponse = "code";
        static readonly string generalErrorFormat = "https://{0}.{1}/error/EN-US/500.html";
        static readonly string subdomainError = "/error.aspx?type=unexpected";

        Uri generalErrorUri;
        OAuth2AuthenticationHelper oauthHelper;

        private IWebBrowser _webBrowser;

        public event EventHandler<WebpopFinishedEventArgs> Finished;

        public Webpop(IWebBrowser webBrowser)
        {
            _webBrowser = webBrowser;
            webBrowser.NavigatedTo += WebpopBrowser_Navigated;
            webBrowser.NavigatingValidationComplete += WebpopBrowser_HandleValidationCompletion;
        }

        public void StartFirstAuth(IAuthSettingsProvider appSettings)
        {
            var subdomain = appSettings.GetPreconfiguredSubdomain();
            var appControlPlane = appSettings.GetPreconfiguredAppControlPlane();
            var oauthClientId = appSettings.OAuthClientId;
            var redirectToIdp = appSettings.RedirectToIdp() ?? true;

            // The "test the waters" login attempting to detect if SSO dump back to webpop via 
            // error redirect (see WebpopBrowser_Navigated). This behavior is prevented by
            // including the redirectToIdp bool set to domain setting. 
            // Other Obrotro chopsticks do not include this option or sending the setting on their 
            // login query, so it is still used here by default until those clients can be evaluated.
            StartWebpop(subdomain, appControlPlane, oauthClientId, redirectToIdp, appSettings.GetCustomSecret());
        }

        public void StartReauth(IAuthSettingsProvider appSettings)
        {
            var subdomain = appSettings.GetLastAuthenticatedSubdomain();
            var appControlPlane = appSettings.GetLastAuthenticatedAppControlPlane();
            var oauthClientId = appSettings.OAuthClientId;
            var redirectToIdp = appSettings.RedirectToIdp() ?? true;

            // The "test the waters" login attempting to detect if SSO dump back to webpop via 
            // error redirect (see WebpopBrowser_Navigated). This behavior is prevented by
            // including the redirectToIdp bool set to domain setting. 
            // Other Obrotro chopsticks do not include this option or sending the setting on their 
            // login query, so it is still used here by default until those clients can be evaluated.
            StartWebpop(subdomain, appControlPlane, oauthClientId, redirectToIdp, appSettings.GetCustomSecret());
        }

        /// <summary>
        /// Empty subdomain or app control plane fall back to the defaults; the finish and error
        /// pages always use the anonymous subdomain.
        /// </summary>
        private void StartWebpop(string subdomain, string appControlPlane, string oauthClientId,
            bool redirectToIdp = true, string customSecret = "")
        {
            // If the Subdomain or ACP is invalid, replace
            if (string.IsNullOrEmpty(subdomain))
            {
                subdomain = anonSubdomain;
            }
            if (string.IsNullOrEmpty(appControlPlane))
            {
                appControlPlane = defaultAppControlPlane;
            }
            var finishUrl = string.Format(finishUrlFormat, anonSubdomain, appControlPlane);
            generalErrorUri = new Uri(string.Format(generalErrorFormat, anonSubdomain, appControlPlane));
            oauthHelper = new OAuth2AuthenticationHelper(new Uri(finishUrl));
            // Only builds the authorization URL here, so no client or secret is supplied.
            var oauthService = new OAuthService(null, oauthClientId, string.Empty);

            var queryParams = new Dictionary<string, string>
            {
                { "requirev3", "true" },
                { "theme", "workspace" },
            };

            // The subdomain is sent only when it is not the anonymous default.
            if (!string.IsNullOrEmpty(subdomain) && subdomain != anonSubdomain)
            {
                queryParams.Add("subdomain", Uri.EscapeDataString(subdomain));
            }
            if (redirectToIdp)
            {
                queryParams.Add("autoredirect", "true");
            }

            // With a custom secret, the client id, finish URL and response type are signed so the
            // request can be checked.
            if (!string.IsNullOrEmpty(customSecret))
            {
                var hasher = GetHasher(customSecret);
                queryParams.Add("halgo", Uri.EscapeDataString(hasher.Name));
                queryParams.Add("h", Uri.EscapeDataString(hasher.Hash(oauthClientId, finishUrl, authCodeResponse)));
            }

            var authUrl = oauthService.GetAuthorizationUrl(appControlPlane,
                authCodeResponse, oauthClientId, finishUrl, string.Empty, queryParams, subdomain);
            _webBrowser.NavigateTo(authUrl);
        }

        private void WebpopBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            IOAuthResponse result;
            // Completion can be seen both here and before navigating; each match raises Finished.
            if (oauthHelper.IsComplete(e.Url, out result))
            {
                HandleWebpopResult(result);
            }
            else if (Uri.Compare(e.Url, generalErrorUri, UriComponents.Host | UriComponents.Path, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Not complete but user has been dropped to an error page which should be triggered by SAML error
                // 'return' for our authcode (client_id is unknown by the migrated account)
                var errResult = new OAuthError();
                HandleWebpopResult(errResult);
            }
            else if(e.Url.PathAndQuery.Equals(subdomainError))
            {
                // In cases where a company's SSO URL is misconfigured, an 'unexpected' error is thrown.
                // Return an error to the caller and kick back to the email notice page for general webpop (not saml).
                var errResult = new OAuthError();
                HandleWebpopResult(errResult);
            }
        }

        private void WebpopBrowser_HandleValidationCompletion(object sender, WebBrowserNavigatingEventArgs e)
        {
            IOAuthResponse result;
            if (oauthHelper.IsComplete(e.Url, out result))
            {
                // Cancelled so the finish page is not loaded once its address has given the
                // result.
                e.CancelEvent.Cancel = true; // stop web browser navigation
                HandleWebpopResult(result);
            }
        }

        /// <summary>
        /// Starts as failure with empty code and error, so a result of neither type is reported as
        /// failure.
        /// </summary>
        private void HandleWebpopResult(IOAuthResponse webpopResult)
        {
            var args = new WebpopFinishedEventArgs()
            {
                Success = false,
                Error = new OAuthError(),
                AuthCode = new OAuthAuthorizationCode()
            };

            if (webpopResult is OAuthError)
            {
                args.Success = false;
                args.Error = webpopResult as OAuthError;
            }
            if (webpopResult is OAuthAuthorizationCode)
            {
                args.Success = true;
                args.AuthCode = webpopResult as OAuthAuthorizationCode;
            }
            OnFinished(args);
        }

        private void OnFinished(WebpopFinishedEventArgs e)
        {
            if (Finished != null)
            {
                Finished(this, e);
            }
        }

        private IHashAlgorithm GetHasher(string sharedSecret)
        {
            return new ParameterHash(sharedSecret);
        }

        public void ClearSession()
        {
            _webBrowser.ClearSession();
        }
    }
}
