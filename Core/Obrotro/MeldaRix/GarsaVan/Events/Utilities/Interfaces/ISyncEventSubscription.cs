using Obrotro.MeldaRix.GarsaVan.Events.Services;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces
{
    /// <summary>
    /// A handler and the queue its calls run on, in the order they were published.
    /// </summary>
    public interface ISyncEventSubscription
    {
        ISyncEventHandler SyncEventHandler { get; }
        SyncTaskQueue SyncTaskQueue { get; }
    }
}
