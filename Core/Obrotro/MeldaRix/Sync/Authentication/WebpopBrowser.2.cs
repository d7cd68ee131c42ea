using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    public class WebpopBrowser : System.Windows.Forms.WebBrowser
    {
        private static readonly string anonSubdomain = "secure";
        private static readonly string defaultAppControlPlane = "meldarix.com";

        private static readonly string finishUrlFormat = "https://{0}.{1}/oauth/oauthcomplete.aspx";
        private static readonly string authCodeResponse = "code";

        private static readonly string generalErrorFormat = "https://{0}.{1}/error/EN-US/500.html";

        private bool initialized;
        private string startUrl;

        private Uri generalErrorUri;

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        public event EventHandler<WebpopFinishedEventArgs> Finished;

        private OAuth2AuthenticationHelper oauthHelper;

        private bool suppressedCanGoBackOnInitialization;

        public bool CurrentPageIsMeldaRix
        {
            get
            {
                return this.IsCurrentPageMeldaRix();
            }
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public WebpopBrowser()
            : base()
        {
            this.initialized = false;
            this.ScriptErrorsSuppressed = false;
            this.Navigating += new WebBrowserNavigatingEventHandler(this.WebpopBrowser_Navigating);
            this.Navigated += new WebBrowserNavigatedEventHandler(this.WebpopBrowser_Navigated);
            this.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(WebpopBrowser_PreviewKeyDown);
        }

        /// <summary>
        /// Begins Webpop authentication using the default settings
        /// </summary>
        /// <param name="appControlPlane">The App Control Plane to use</param>
        /// <param name="oauthClientId">The OAuth Client Id to use</param>
        public void StartWebpop(string appControlPlane, string oauthClientId)
        {
            this.StartWebpop("", anonSubdomain, appControlPlane, oauthClientId, true, String.Empty);
        }

        /// <summary>
        /// Begins Webpop authentication during a first-auth
        /// </summary>
        /// <param name="appSettings">App settings for OAuth authentication</param>
        public void StartFirstAuth(IAuthSettingsProvider appSettings)
        {
            string username = "";
            string subdomain = appSettings.GetPreconfiguredSubdomain();
            string appControlPlane = appSettings.GetPreconfiguredAppControlPlane();
            string oauthClientId = appSettings.OAuthClientId;

            // A null RedirectToIdp setting means automatic redirect to the identity provider.
            this.StartWebpop(username, subdomain, appControlPlane, oauthClientId, appSettings.RedirectToIdp() ?? true, appSettings.GetCustomSecret());
        }

        /// <summary>
        /// Begins Webpop authentication during a reauth
        /// </summary>
        /// <param name="appSettings">App settings for OAuth authentication</param>
        public void StartReauth(IAuthSettingsProvider appSettings)
        {
            string username = appSettings.GetLastAuthenticatedUsername();
            string subdomain = appSettings.GetLastAuthenticatedSubdomain();
            string appControlPlane = appSettings.GetLastAuthenticatedAppControlPlane();
            string oauthClientId = appSettings.OAuthClientId;

            this.StartWebpop(username, subdomain, appControlPlane, oauthClientId, appSettings.RedirectToIdp() ?? true, appSettings.GetCustomSecret());
        }

        /// <summary>
        /// Begins Webpop authentication using a username, subdomain, and/ or app controlplane if given
        /// </summary>
        /// <param name="username">Username default to display</param>
        /// <param name="subdomain">Subdomain </param>
        public void StartWebpop(string username, string subdomain, string appControlPlane, string oauthClientId, bool redirectToIdp = true, string customSecret = "")
        {
            if (String.IsNullOrEmpty(subdomain))
            {
                subdomain = WebpopBrowser.anonSubdomain;
            }

            if (String.IsNullOrEmpty(appControlPlane))
            {
                appControlPlane = WebpopBrowser.defaultAppControlPlane;
            }

            string oauthFinishUrl = String.Format(finishUrlFormat, WebpopBrowser.anonSubdomain, appControlPlane);
            this.generalErrorUri = new Uri(String.Format(generalErrorFormat, WebpopBrowser.anonSubdomain, appControlPlane));

            this.oauthHelper = new OAuth2AuthenticationHelper(new Uri(oauthFinishUrl));
            OAuthService oauthService = new OAuthService(null, oauthClientId, String.Empty);
            Dictionary<string, string> optParameters = new Dictionary<string, string> { { "requirev3", "true" } };
            if (!String.IsNullOrEmpty(username))
            {
                optParameters.Add("username", Uri.EscapeDataString(username));
            }
            // Subdomain and autoredirect are sent only for a real subdomain. A null, empty or
            // anonymous subdomain has already been replaced by the anonymous subdomain above, so
            // neither parameter is added.
            if (!String.IsNullOrEmpty(subdomain) && subdomain != anonSubdomain)
            {
                optParameters.Add("subdomain", Uri.EscapeDataString(subdomain));
                if (redirectToIdp)
                {
                    optParameters.Add("autoredirect", "true");
                }
            }

            // With a custom secret, the client id, finish URL and response type are hashed in that
            // order and sent along with the algorithm name. Changing any of these values or their
            // order changes the hash.
            if (!String.IsNullOrEmpty(customSecret))
            {
                IHashAlgorithm hasher = GetHasher(customSecret);
                optParameters.Add("halgo", Uri.EscapeDataString(hasher.Name));
                optParameters.Add("h", Uri.EscapeDataString(hasher.Hash(new string[] { oauthClientId, oauthFinishUrl, authCodeResponse })));
            }

            startUrl = oauthService.GetAuthorizationUrl(appControlPlane, WebpopBrowser.authCodeResponse, oauthClientId, oauthFinishUrl, string.Empty, optParameters, subdomain);
            // Set before navigating so that each start, or restart, can hold back the first
            // back-state change again.
            this.suppressedCanGoBackOnInitialization = false;
            this.initialized = true;
            this.Navigate(startUrl);
        }

        void WebpopBrowser_PreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e)
        {
            // 1. “isinputkey” on the previewkeydown arg is settable to true
            // 2. in webpop, it’s hard to navigate username to password fields without isinputkey = true
            if (e.KeyCode == System.Windows.Forms.Keys.Return || e.KeyCode == System.Windows.Forms.Keys.Tab)
            {
                // Return and Tab are treated as input keys so the page receives them instead of the form.
                e.IsInputKey = true;
            }
        }

        private void WebpopBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            WebBrowser wb = sender as WebBrowser;

            // The error handler is attached on every navigation, to each new document window, so
            // script errors on any page are marked handled.
            if (wb != null && wb.Document != null && wb.Document.Window != null)
            {
                // Suppress javascript error 
                wb.Document.Window.Error += (errSender, errArgs) =>
                    {
                        errArgs.Handled = true;
                        return;
                    };
            }

            // Detect completion of webpop process and retrieve the result.
            IOAuthResponse webpopResult;
            // Completion is also checked after navigation, for finish pages that load without
            // first raising Navigating. A result can therefore be reported from both handlers.
            if (oauthHelper.IsComplete(e.Url, out webpopResult))
            {
                this.HandleWebpopResult(webpopResult);
            }

            // Detect general webpop error without query string that needs to redirect to CP for error code.
            else if (Uri.Compare(e.Url, this.generalErrorUri, UriComponents.Host | UriComponents.Path, UriFormat.UriEscaped, System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.HandleWebpopResult(new OAuthError());
            }
        }

        private void WebpopBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Navigation is refused until StartWebpop has run, so the control loads nothing before
            // an authorization URL exists.
            if (!this.initialized)
            {
                e.Cancel = true;
                return;
            }

            if (e.Url.OriginalString.Equals("javascript:void(0)", StringComparison.CurrentCultureIgnoreCase))
            {
                e.Cancel = true;
                return;
            }

            // The start URL with a bare "#" appended is blocked; IsStartUrl still treats it as the
            // start page.
            if (this.IsMalformedStartUrl(e.Url))
            {
                e.Cancel = true;
                return;
            }

            // Before the first page past the start or credentials page, the back-state change
            // swallowed at start-up is replayed once, so hosts see CanGoBack only after the user
            // has moved on.
            if (this.suppressedCanGoBackOnInitialization && !this.IsInitialWebpopUrl(e.Url))
            {
                this.OnCanGoBackChanged(new EventArgs());
                this.suppressedCanGoBackOnInitialization = false;
            }

            IOAuthResponse webpopResult;
            // A completion URL is caught while navigating and cancelled, so the finish page is
            // never loaded and the result is reported from here.
            if (oauthHelper.IsComplete(e.Url, out webpopResult))
            {
                e.Cancel = true;
                this.HandleWebpopResult(webpopResult);
            }
        }

        private void HandleWebpopResult(IOAuthResponse webpopResult)
        {
            // Both Error and AuthCode are always non-null. Success is true only for an
            // authorization code; any other response, including null, reports failure with an
            // empty error.
            WebpopFinishedEventArgs args = new WebpopFinishedEventArgs() { Success = false, Error = new OAuthError(), AuthCode = new OAuthAuthorizationCode() };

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

            this.OnFinished(args);
        }

        private void OnFinished(WebpopFinishedEventArgs e)
        {
            if (Finished != null)
            {
                Finished(this, e);
            }
        }

        /// <summary>
        /// While the browser sits on the start URL or its credentials page, the first CanGoBack
        /// change is held back and only remembered. Back from the first sign-in page should not
        /// lead out of the sign-in flow.
        /// </summary>
        protected override void OnCanGoBackChanged(EventArgs e)
        {
            if (!this.suppressedCanGoBackOnInitialization
                && this.IsInitialWebpopUrl(this.Url))
            {
                this.suppressedCanGoBackOnInitialization = true;
                return;
            }

            base.OnCanGoBackChanged(e);
        }

        private bool IsInitialWebpopUrl(Uri url)
        {
            if (url == null)
            {
                return false;
            }

            return this.IsStartUrl(url) || this.IsFirstWebpopPage(url);
        }

        // Work around IDP Back forward issue.
        private bool IsFirstWebpopPage(Uri url)
        {
            if (!this.initialized || String.IsNullOrEmpty(this.startUrl))
            {
                return false;
            }

            // The credentials page is the start URL followed by "#/Credentials", compared
            // case-insensitively against the whole absolute URI.
            string firstWebpopPageUrl = string.Format("{0}#/Credentials", this.startUrl);
            return url.AbsoluteUri.Equals(firstWebpopPageUrl, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsMalformedStartUrl(Uri url)
        {
            if (!this.initialized || String.IsNullOrEmpty(this.startUrl))
            {
                return false;
            }

            string malformedStartUrl = string.Format("{0}#", this.startUrl);
            return url.AbsoluteUri.Equals(malformedStartUrl, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsStartUrl(Uri url)
        {
            if (!this.initialized || String.IsNullOrEmpty(this.startUrl))
            {
                return false;
            }

            return url.AbsoluteUri.Equals(this.startUrl, StringComparison.OrdinalIgnoreCase)
                || this.IsMalformedStartUrl(url);
        }

        /// <summary>
        /// Returns true whenever there is nothing to compare yet: not started, no current URL or
        /// host, or no start URL. Otherwise it compares the host with the start URL's host.
        /// </summary>
        private bool IsCurrentPageMeldaRix()
        {
            if (!this.initialized
                || this.Url == null
                || String.IsNullOrEmpty(this.Url.Host)
                || String.IsNullOrEmpty(this.startUrl))
            {
                return true;
            }

            string expectedHost = new Uri(startUrl).Host;
            return this.Url.Host.Equals(expectedHost, StringComparison.OrdinalIgnoreCase);
        }

        private IHashAlgorithm GetHasher(string sharedSecret)
        {
            return new ParameterHash(sharedSecret);
        }

        /// <summary>
        /// Reset the WebpopBrowser to its start page
        /// </summary>
        public void RestartWebpop()
        {
            // Does nothing until one of the start methods has run.
            if (this.initialized)
            {
                this.suppressedCanGoBackOnInitialization = false;
                this.Navigate(startUrl);
            }
        }

        /// <summary>
        /// Go back through the WebPopBrowser pages
        /// If the user started on the third page of Webpop (for example), browsing back goes through Webpop's second and first pages
        /// After reaching Webpop's first page, any further navigation would actually be out of Webpop (next thing may be Default.aspx)
        /// so the WebpopBrowser just continues to send browser back commands when CanGoBack no longer shows true
        /// </summary>
        public void DoBrowserBack()
        {
            // Once CanGoBack is false, for example while it is being held back on the first page,
            // Alt+Left is sent instead. This relies on the browser having keyboard focus.
            if (this.CanGoBack)
            {
                this.GoBack();
            }
            else
            {
                this.DoBackKeypress();
            }
        }

        /// <summary>
        /// Simulates pressing the BACK key on the keyboard.  
        /// This is used eg to stop websites from remembering their error codes, so they can be tried again
        /// </summary>
        public void DoBackKeypress()
        {
            // SendWait blocks until the keystroke is processed and goes to whichever window has
            // focus.
            System.Windows.Forms.SendKeys.SendWait("%{LEFT}");
        }

        /// <summary>
        /// Removes webpop session cookies, used during sign outs to keep sessions short (because MS AzAD IDP doesn't sign out properly with redirect during sign out)
        /// </summary>
        public void ClearSession()
        {
            ClearIESession();
        }

        /// <summary> 
        /// Clears IE's Browser Session 
        /// </summary> 
        /// <returns>Successful or not</returns>
        public static bool ClearIESession()
        {
            // Ends the browser session for the whole process by passing a null handle, not just
            // for this control. The return value is the native call's success flag.
            return InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
        }
    }
}
