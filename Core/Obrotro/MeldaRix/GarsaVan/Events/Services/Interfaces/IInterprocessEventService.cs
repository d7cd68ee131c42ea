/*
 * Contract to register interprocess notification handlers one by one and drop all of them at once.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces
{
    public interface IInterprocessEventService
    {
        void AddInterprocessNotificationHandler(InterprocessNotificationHandler interprocessNotificationHandler);
        void ClearInterprocessNotificationHandlers();
    }
}
