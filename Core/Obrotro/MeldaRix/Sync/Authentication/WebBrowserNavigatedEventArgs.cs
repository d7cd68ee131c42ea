/*
 * Carries the URL a web browser has navigated to, for handlers of its navigated event.
 */
using System;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    public class WebBrowserNavigatedEventArgs : EventArgs
    {
        public Uri Url { get; }

        public WebBrowserNavigatedEventArgs(Uri url)
        {
            Url = url;
        }
    }
}
