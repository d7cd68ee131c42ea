using System;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces
{
    public interface ISyncEventHandler
    {
        /// <summary>
        /// True when events of the candidate type are handed to this handler, which includes types
        /// derived from the subscribed one.
        /// </summary>
        bool IsSubscribedToType(Type candidateType);

        /// <summary>
        /// Returns the delegate that takes the event.
        /// </summary>
        object RetrieveHandler();
    }
}
