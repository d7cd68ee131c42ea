using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State
{
    /// <summary>
    /// This event indicates that the device is out of free memory
    /// </summary>
    public class DeviceOutOfMemoryEvent : ISyncErrorEvent
    {
    }
}
