using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces
{
    public interface ISyncEventPublisher
    {
        /// <summary>
        /// Hands the event to every handler subscribed to its runtime type, or to a type it
        /// derives from; the handlers run later on their own queues.
        /// </summary>
        void Publish<T>(T syncEvent) where T : ISyncEvent;
    }
}
