/*
 * Data-less event; its type alone asks for the balloon when jobs are idle.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Nps;

public class ShowNpsBalloonOnJobStateIdleEvent : ISyncEvent
{
}
