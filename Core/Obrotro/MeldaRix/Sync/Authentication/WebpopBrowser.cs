/*
 * Hosts a web sign-in flow in a WinForms WebBrowser, starting from one URL. Every navigation is
 * cancelled until NavigateTo records the start URL; after that, Navigating drops
 * javascript:void(0) links and the bare start URL plus "#", then raises
 * NavigatingValidationComplete. Navigated marks page script errors as handled and raises
 * NavigatedTo. The first CanGoBackChanged raised while on the start page or its "#/Credentials"
 * page is held back, and it is re-raised on the first navigation elsewhere. RestartWebpop reloads
 * the start URL, and ClearSession ends the wininet session.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    public class WebpopBrowser : WebBrowser, IWebBrowser
    {
        private bool initialized;
        private string startUrl;

        /// <summary>
        /// Set when a CanGoBackChanged was swallowed on an initial page; cleared after it is
        /// re-raised, and by NavigateTo and RestartWebpop.
        /// </summary>
        private bool suppressedCanGoBackOnInitialization;

        public WebpopBrowser()
        {
            this.initialized = false;

            this.ScriptErrorsSuppressed = false; 

            this.Navigating += new WebBrowserNavigatingEventHandler(WebpopBrowser_Navigating);
            this.Navigated += new WebBrowserNavigatedEventHandler(WebpopBrowser_Navigated);
            this.PreviewKeyDown += new PreviewKeyDownEventHandler(WebpopBrowser_PreviewKeyDown);

        }

        public bool CurrentPageIsMeldaRix { get { return this.IsCurrentPageMeldaRix(); } }
        public event EventHandler<WebBrowserNavigatedEventArgs> NavigatedTo;

        public event EventHandler<WebBrowserNavigatingEventArgs> NavigatingValidationComplete;

        private void WebpopBrowser_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Capture the Enter key presses.
            if (e.KeyCode == Keys.Return)
            {
                // Marking Enter as an input key sends it to the page rather than letting the form
                // treat it as a dialog key.
                e.IsInputKey = true;
            }
        }

        private void WebpopBrowser_Navigated(object sender, System.Windows.Forms.WebBrowserNavigatedEventArgs e)
        {
            var webBrowser = sender as WebBrowser;
            if (webBrowser != null && webBrowser.Document != null
                && webBrowser.Document.Window != null)
            {
                // The handler is attached to each newly loaded document's window, and Handled =
                // true keeps script errors from being reported.
                webBrowser.Document.Window.Error += (errSender, errArgs) =>
                {
                    errArgs.Handled = true;
                };
            }

            var args = new WebBrowserNavigatedEventArgs(e.Url);
            this.NavigatedTo(this, args);
        }

        private void WebpopBrowser_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            // Until NavigateTo has run, the control loads nothing at all.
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

            if (IsMalformedStartUrl(e.Url))
            {
                e.Cancel = true;
                return;
            }

            // The first navigation to a page outside the initial pages releases the change that
            // OnCanGoBackChanged held back.
            if (this.suppressedCanGoBackOnInitialization && !IsInitialWebpopUrl(e.Url))
            {
                this.OnCanGoBackChanged(new EventArgs());
                this.suppressedCanGoBackOnInitialization = false;
            }

            var args = new WebBrowserNavigatingEventArgs(e.Url, e);
            this.NavigatingValidationComplete(this, args);
         }

        protected override void OnCanGoBackChanged(EventArgs e)
        {
            // Only one change is swallowed; while the flag is set, further changes on an initial
            // page pass through to the base class.
            if (!this.suppressedCanGoBackOnInitialization && IsInitialWebpopUrl(this.Url))
            {
                this.suppressedCanGoBackOnInitialization = true;
                return;
            }
            base.OnCanGoBackChanged(e);
        }

        private bool IsInitialWebpopUrl(Uri url)
        {
            if (null == url)
            {
                return false;
            }

            // IsStartUrl also matches the start URL followed by "#".
            return IsStartUrl(url) || IsFirstWebpopPage(url);
        }

        private bool IsFirstWebpopPage(Uri url)
        {
            if (!this.initialized || string.IsNullOrEmpty(this.startUrl))
            {
                return false;
            }

            var expected = string.Format("{0}#/Credentials", this.startUrl);
            return url.AbsoluteUri.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsMalformedStartUrl(Uri url)
        {
            if (!this.initialized || string.IsNullOrEmpty(this.startUrl))
            {
                return false;
            }

            var malformedUrl = string.Format("{0}#", this.startUrl);
            return url.AbsoluteUri.Equals(malformedUrl, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsStartUrl(Uri url)
        {
            if (!this.initialized || string.IsNullOrEmpty(this.startUrl))
            {
                return false;
            }

            return url.AbsoluteUri.Equals(this.startUrl, StringComparison.OrdinalIgnoreCase)
                || IsMalformedStartUrl(url);
        }

        private bool IsCurrentPageMeldaRix()
        {
            // When there is nothing to compare, the page counts as on-site.
            if (!this.initialized || null == this.Url || string.IsNullOrEmpty(this.Url.Host) || string.IsNullOrEmpty(this.startUrl))
            {
                return true;
            }

            // Only hosts are compared, so scheme and port may differ. The Uri constructor throws
            // if startUrl is not absolute.
            var trustedHost = new Uri(this.startUrl).Host;

            return this.Url.Host.Equals(trustedHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing before NavigateTo has been called.
        /// </summary>
        public void RestartWebpop()
        {
            if (this.initialized)
            {
                this.suppressedCanGoBackOnInitialization = false;
                Navigate(this.startUrl);
            }
        }

        /// <summary>
        /// When the control has no history, Alt+Left is sent as a keystroke instead.
        /// </summary>
        public void DoBrowserBack()
        {
            if (this.CanGoBack)
            {
                GoBack();
            }
            else
            {
                this.DoBackKeypress();
            }
        }

        public void DoBackKeypress()
        {
            // "%{LEFT}" is Alt+Left in SendKeys syntax; it goes to the active window, and the call
            // waits until the key has been processed.
            SendKeys.SendWait("%{LEFT}");        
        }

        public void ClearSession()
        {
            WebpopBrowser.ClearIESession();
        }

        /// <summary>
        /// This must be called before any navigation is allowed, and it resets back-state
        /// suppression for the new flow.
        /// </summary>
        public void NavigateTo(string url)
        {
            this.initialized = true;
            this.suppressedCanGoBackOnInitialization = false;
            this.startUrl = url;
            this.Navigate(this.startUrl);
        }

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        /// <summary>
        /// A null handle applies the option process-wide, so it ends the session for every
        /// WebBrowser in the process. On false, SetLastError lets callers read the error with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        public static bool ClearIESession()
        {
            return InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
        }
       
    }
}
