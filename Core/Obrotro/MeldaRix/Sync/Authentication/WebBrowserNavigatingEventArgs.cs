/*
 * Carries the URL a browser is about to load and a CancelEventArgs, whose Cancel a handler sets to
 * stop that navigation.
 */
using System;
using System.ComponentModel;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    public class WebBrowserNavigatingEventArgs : EventArgs
    {
        public Uri Url { get; }
        public CancelEventArgs CancelEvent { get; }

        public WebBrowserNavigatingEventArgs(Uri url, CancelEventArgs cancelEvent)
        {
            Url = url;
            CancelEvent = cancelEvent;
        }
    }
}
