namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces
{
    /// <summary>
    /// Marker for everything published on the sync event bus; handlers subscribe by type.
    /// </summary>
    public interface ISyncEvent
    {
    }
}
