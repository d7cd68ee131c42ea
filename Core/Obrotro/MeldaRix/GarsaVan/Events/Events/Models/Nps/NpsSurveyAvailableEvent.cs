using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Events.Models.Nps
{
    /// <summary>
    /// An nps survey is available to be consumed
    /// </summary>
    public class NpsSurveyAvailableEvent : ISyncEvent
    {
    }
}
