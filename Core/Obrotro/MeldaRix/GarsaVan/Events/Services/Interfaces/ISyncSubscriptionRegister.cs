using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces
{
    public interface ISyncSubscriptionRegister
    {
        void Clear();
        List<ISyncEventSubscription> GetRegisteredSubscriptions();
        void Register(ISyncEventHandler syncEventHandler);
        void Register(List<ISyncEventHandler> syncEventHandlers);
    }
}
