namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces
{
    /// <summary>
    /// Marker for events that report an error of the device or the engine.
    /// </summary>
    public interface ISyncErrorEvent : ISyncEvent
    {
    }
}
