using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services
{
    public class SyncSubscriptionRegister : ISyncSubscriptionRegister
    {
        private readonly List<ISyncEventSubscription> _allSubscriptions = new List<ISyncEventSubscription>();

        /// <summary>
        ///  Clears all event subscriptions in the register.
        /// </summary>
        public void Clear()
        {
            lock (_allSubscriptions)
            {
                _allSubscriptions.Clear();
            }
        }

        /// <summary>
        ///  Retrieves a list of event subscriptions in the register.
        /// </summary>
        /// <returns> List of <see cref="ISyncEventSubscription"/> instances. </returns>
        public List<ISyncEventSubscription> GetRegisteredSubscriptions()
        {
            lock (_allSubscriptions)
            {
                // A copy is returned, so callers can iterate it while other threads register or
                // clear.
                return new List<ISyncEventSubscription>(_allSubscriptions);
            }
        }

        /// <summary>
        ///  Adds single event subscription.
        /// </summary>
        /// <param name="syncEventHandler"> Event handler to add. </param>
        public void Register(ISyncEventHandler syncEventHandler)
        {
            // Each call to Register creates its own queue, so a handler registered alone runs
            // apart from the others.
            SyncTaskQueue syncTaskQueue = new SyncTaskQueue();
            lock (_allSubscriptions)
            {
                _allSubscriptions.Add(new SyncEventSubscription(syncEventHandler, syncTaskQueue));
            }
            // Coordination starts after the lock is released, so the queue loop never waits on the
            // register.
            syncTaskQueue.StartCoordinating();
        }

        /// <summary>
        ///  Adds a list of event subscriptions. 
        /// </summary>
        /// <param name="syncEventHandlers"> List of event handlers to add. </param>
        public void Register(List<ISyncEventHandler> syncEventHandlers)
        {
            // Every handler in this list shares one queue, so their tasks run one after another in
            // order.
            SyncTaskQueue syncTaskQueue = new SyncTaskQueue();
            lock (_allSubscriptions)
            {
                foreach (ISyncEventHandler handler in syncEventHandlers)
                {
                    _allSubscriptions.Add(new SyncEventSubscription(handler, syncTaskQueue));
                }
            }
            syncTaskQueue.StartCoordinating();
        }
    }
}
