using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces
{
    public interface ISyncEventService : ISyncEventPublisher
    {
        /// <summary>
        /// The handler gets a queue of its own.
        /// </summary>
        void Subscribe(ISyncEventHandler syncEventHandler);

        /// <summary>
        /// The handlers share one queue, so they run one after another in publishing order.
        /// </summary>
        void Subscribe(List<ISyncEventHandler> syncEventHandlers);

        /// <summary>
        /// As Subscribe(handler); T names the event type the handler was built for.
        /// </summary>
        void Subscribe<T>(ISyncEventHandler syncEventHandler) where T : ISyncEvent;
    }
}
