namespace Obrotro.MeldaRix.Sync.Authentication
{
    using System;

    /// <summary>
    /// Handlers may run off the main thread, so Windows Forms controls must be reached through
    /// Invoke.
    /// </summary>
    public interface IWebBrowser
    {
        void NavigateTo(string url);
        void ClearSession();

        // not guaranteed to provide a full URI,
        // can also have the form about:blank or relative URIs
        event EventHandler<WebBrowserNavigatedEventArgs> NavigatedTo;

        // Both of these events can be called on a non-main thread
        event EventHandler<WebBrowserNavigatingEventArgs> NavigatingValidationComplete;
    }
}
