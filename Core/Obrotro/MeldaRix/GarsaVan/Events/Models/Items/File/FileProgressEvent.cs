/*
 * File-level progress event that reuses the progress notification's fields and UTF-8 payload while
 * also being an IFileSyncEvent; its constructor only forwards the serializer.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Items.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Items.File
{
    public class FileProgressEvent : InterprocessProgressNotification, IFileSyncEvent
    {
        public FileProgressEvent(InterprocessNotificationSerializer interprocessNotificationSerializer) : base(interprocessNotificationSerializer)
        {
        }
    }
}
