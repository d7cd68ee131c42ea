/*
 * File sync event holding a single Path string and no behavior.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Items.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Items.File
{
    public class FileSyncingEvent : IFileSyncEvent
    {
        public string Path { get; set; }
    }
}
