using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services
{
    public class SyncEventSubscription : ISyncEventSubscription
    {
        public ISyncEventHandler SyncEventHandler { get; }
        public SyncTaskQueue SyncTaskQueue { get; }

        public SyncEventSubscription(ISyncEventHandler syncEventHandler, SyncTaskQueue syncTaskQueue)
        {
            SyncEventHandler = syncEventHandler;
            SyncTaskQueue = syncTaskQueue;
        }
    }
}
