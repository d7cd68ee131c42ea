using Microsoft.Win32;

namespace Obrotro.MeldaRix.GarsaVan.OS.Windows
{
    /// <summary>
    /// Tells the handler when the user logs off or Windows shuts down.
    /// </summary>
    internal class SessionListener : ISessionListener
    {
        private SessionEventHandler _handler;

        public bool SetHandler(SessionEventHandler handler)
        {
            _handler = handler;
            SystemEvents.SessionEnding += (sender, e) =>
                _handler?.Invoke(e.Reason == SessionEndReasons.Logoff ? SessionEvents.Logoff : SessionEvents.Shutdown);
            return true;
        }
    }
}
