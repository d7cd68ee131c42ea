/*
 * Session-end notification: SetHandler registers a callback that receives AppTerminate, Logoff or
 * Shutdown, and it returns a bool result.
 */
using Obrotro.MeldaRix.GarsaVan.Interop;
using Obrotro.MeldaRix.GarsaVan.Interop.Mono;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    public delegate void SessionEventHandler(SessionEvents evt);

    public enum SessionEvents
    {
        AppTerminate,
        Logoff,
        Shutdown
    }

    interface ISessionListener
    {
        bool SetHandler(SessionEventHandler handler);
    }
}
