/*
 * Contract that builds an InterprocessNotificationHandler for a given integer connection handle.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces
{
    public interface IInterprocessNotificationHandlerFactory
    {
        InterprocessNotificationHandler CreateInterprocessNotificationHandler(int connectionHandle);
    }
}
