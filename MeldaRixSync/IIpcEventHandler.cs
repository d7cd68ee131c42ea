using Obrotro.MeldaRix.GarsaVan.Events.Models;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade;

namespace Obrotro.MeldaRixSync.Monitor
{
    /// <summary>
    /// Receives the messages that IPCListener takes from the named pipe, on the listener's threads.
    /// </summary>
    public interface IIpcEventHandler
    {
        /// <summary>
        /// The command line of a later launch, forwarded by that launch.
        /// </summary>
        void HandleProcArgs(ProcArgs procArgs);

        /// <summary>
        /// An update that needs a newer .NET Framework, sent by the update service.
        /// </summary>
        void HandleUpdateAvailable(UpdateAvailable updateAvailable);
    }
}
