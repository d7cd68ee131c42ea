/*
 * Wraps a typed callback so that handlers for different event types can be stored together behind
 * the untyped ISyncEventHandler interface.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using System;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities
{
    public class SyncEventHandler<T> : ISyncEventHandler where T : ISyncEvent
    {
        public Action<T> Handler { get; }

        public SyncEventHandler(Action<T> handler)
        {
            Handler = handler;
        }

        public bool IsSubscribedToType(Type candidateType)
        {
            var subscribedType = typeof(T);
            // Subtypes match too: a handler built for ISyncEvent is subscribed to
            // SyncSystemStatusChangeEvent, because that class implements ISyncEvent.
            return subscribedType.IsAssignableFrom(candidateType);
        }

        public object RetrieveHandler()
        {
            // The callback is returned as object, so callers must cast it back to Action<T> to
            // invoke it.
            return Handler;
        }
    }
}
