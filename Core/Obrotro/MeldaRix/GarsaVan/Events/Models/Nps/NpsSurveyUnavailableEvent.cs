/*
 * Empty ISyncEvent; its type alone is the whole message.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Nps
{
    public class NpsSurveyUnavailableEvent : ISyncEvent
    {
    }
}
