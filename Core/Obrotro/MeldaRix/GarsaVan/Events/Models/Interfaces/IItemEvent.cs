/*
 * Event contract that adds a settable ItemPath string to ISyncEvent.
 */
namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces
{
    public interface IItemEvent : ISyncEvent
    {
        string ItemPath { get; set; }
    }
}
