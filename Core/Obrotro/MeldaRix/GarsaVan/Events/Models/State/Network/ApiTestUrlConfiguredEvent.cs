using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State.Network
{
    /// <summary>
    /// Published when the URL that the network test asks has changed, so the network is checked
    /// again.
    /// </summary>
    public class ApiTestUrlConfiguredEvent : ISyncEvent
    {
    }
}
