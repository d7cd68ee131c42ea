/*
 * Event carrying a survey address, stored as given to the constructor and still settable
 * afterward.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Nps;

public class NpsSurveyAvailableEvent : ISyncEvent
{
    public NpsSurveyAvailableEvent(string surveyUrl)
    {
        SurveyUrl = surveyUrl;
    }

    public string SurveyUrl { get; set; }
}
