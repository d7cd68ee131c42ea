/*
 * Data-less event; its type alone signals that no survey is offered.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Nps;

public class NpsSurveyNotAvailableEvent : ISyncEvent
{
}
