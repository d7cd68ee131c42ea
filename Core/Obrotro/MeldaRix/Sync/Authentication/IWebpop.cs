/*
 * Runs first or repeat authentication from the host's settings, can clear its session, and reports
 * completion through Finished.
 */
namespace Obrotro.MeldaRix.Sync.Authentication
{
    using System;

    public interface IWebpop
    {
        void StartFirstAuth(IAuthSettingsProvider appSettings);

        void StartReauth(IAuthSettingsProvider appSettings);

        void ClearSession();

        // triggered on a non-UI thread
        event EventHandler<WebpopFinishedEventArgs> Finished;
    }
}
