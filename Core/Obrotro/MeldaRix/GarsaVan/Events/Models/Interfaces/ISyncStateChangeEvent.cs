namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces
{
    /// <summary>
    /// Marker for events that change the state of sync; the system status follows them. Details,
    /// where an event has them, are on the concrete class.
    /// </summary>
    public interface ISyncStateChangeEvent : ISyncEvent
    {
    }
}
