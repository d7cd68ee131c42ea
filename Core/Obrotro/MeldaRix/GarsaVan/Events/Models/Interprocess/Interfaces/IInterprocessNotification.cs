/*
 * Sync event contract that can turn itself into a byte payload.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess.Interfaces
{
    public interface IInterprocessNotification : ISyncEvent
    {
        byte[] ToPayload();
    }
}
