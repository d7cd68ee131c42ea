using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Database
{
    /// <summary>
    /// Asks the engine to write the prime database to disk now, for example before shutdown.
    /// </summary>
    public class PrimeDbFlushNeededEvent : ISyncEvent
    {
    }
}
