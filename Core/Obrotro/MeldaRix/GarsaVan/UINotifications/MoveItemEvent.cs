/*
 * A sync event that carries a single settable file path and nothing more.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.UINotifications
{
    public class MoveItemEvent : ISyncEvent
    {
        public string FilePath { get; set; }

        public MoveItemEvent() { }
    }
}
