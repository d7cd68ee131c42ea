using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using JalvaRa.Diagnostics;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services
{
    /// <summary>
    /// The in-process event bus: subscriptions are kept in the register, and each published event
    /// is queued, unstarted, on the queue of every subscription that takes its type.
    /// </summary>
    public class SyncEventService : ISyncEventService
    {
        private readonly ISyncSubscriptionRegister _register;

        public SyncEventService(ISyncSubscriptionRegister register)
        {
            _register = register;
        }

        public void Publish<T>(T syncEvent) where T : ISyncEvent
        {
            // The runtime type decides, so an event published through a base type still reaches
            // the handlers of its own type.
            var eventType = syncEvent.GetType();
            foreach (var subscription in _register.GetRegisteredSubscriptions())
            {
                var handler = subscription.SyncEventHandler;
                if (handler.IsSubscribedToType(eventType))
                {
                    subscription.SyncTaskQueue.TaskQueue.Add(new Task(() => Invoke(handler, syncEvent)));
                }
            }
        }

        public void Subscribe(ISyncEventHandler syncEventHandler)
        {
            _register.Register(syncEventHandler);
        }

        public void Subscribe(List<ISyncEventHandler> syncEventHandlers)
        {
            _register.Register(syncEventHandlers);
        }

        public void Subscribe<T>(ISyncEventHandler syncEventHandler) where T : ISyncEvent
        {
            _register.Register(syncEventHandler);
        }

        /// <summary>
        /// A handler that throws is logged; the queue goes on with the next task.
        /// </summary>
        private static void Invoke(ISyncEventHandler handler, ISyncEvent syncEvent)
        {
            try
            {
                ((Delegate)handler.RetrieveHandler()).DynamicInvoke(syncEvent);
            }
            catch (Exception e)
            {
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                trace.Error("Handler of {0} failed", syncEvent.GetType().Name);
                trace.Except(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                trace.Exit();
            }
        }
    }
}
