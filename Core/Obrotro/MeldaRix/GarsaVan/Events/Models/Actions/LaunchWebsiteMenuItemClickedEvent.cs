/*
 * Empty ISyncEvent; the type itself is all it carries.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Actions
{
    public class LaunchWebsiteMenuItemClickedEvent : ISyncEvent
    {
    }
}
