/*
 * Relays interprocess notifications from the sync event service to a list of registered handlers.
 * The constructor subscribes HandleInterprocessEvent, so each published IInterprocessNotification
 * goes, on a thread-pool task, to every handler in a snapshot of the list. A handler whose send
 * returns anything but OfflineIpcSuccess is removed and gets no later notifications. Adding,
 * clearing and removing handlers all take the same lock.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services
{
    public class InterprocessEventService : IInterprocessEventService
    {
        private readonly List<InterprocessNotificationHandler> _interprocessNotificationHandlers;
        /// <summary>
        /// Guards the handler list, which callers change and the background delivery tasks change
        /// too.
        /// </summary>
        private readonly object _resourceLock = new object();

        public InterprocessEventService(ISyncEventService syncEventService)
        {
            _interprocessNotificationHandlers = new List<InterprocessNotificationHandler>();
            syncEventService.Subscribe(new SyncEventHandler<IInterprocessNotification>(HandleInterprocessEvent));
        }

        public void AddInterprocessNotificationHandler(InterprocessNotificationHandler interprocessNotificationHandler)
        {
            lock (_resourceLock)
            {
                _interprocessNotificationHandlers.Add(interprocessNotificationHandler);
            }
        }

        public void ClearInterprocessNotificationHandlers()
        {
            lock (_resourceLock)
            {
                _interprocessNotificationHandlers.Clear();
            }
        }

        private void HandleInterprocessEvent(IInterprocessNotification interprocessSyncEvent)
        {
            Task.Run(() =>
            {
                List<InterprocessNotificationHandler> handlers;
                lock (_resourceLock)
                {
                    // Copying under the lock lets the sends run outside it, while other threads
                    // keep adding, clearing or removing handlers.
                    handlers = new List<InterprocessNotificationHandler>(_interprocessNotificationHandlers);
                }

                foreach (var interprocessNotificationHandler in handlers)
                {
                    var success = (interprocessNotificationHandler.SendNotification(interprocessSyncEvent) == JalvaRa.SyncEngine.SfResult.OfflineIpcSuccess);
                    if (!success)
                    {
                        lock (_resourceLock)
                        {
                            _interprocessNotificationHandlers.Remove(interprocessNotificationHandler);
                        }
                    }
                }
            });
        }
    }
}
