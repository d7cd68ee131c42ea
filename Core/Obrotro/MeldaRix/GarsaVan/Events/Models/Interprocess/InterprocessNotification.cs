/*
 * Abstract base for interprocess notifications that holds the serializer passed to its
 * constructor, plus JobId and Path; subclasses must supply ToPayload, and the job-state and
 * progress subclasses build it by passing themselves to this serializer.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess
{
    public abstract class InterprocessNotification : IInterprocessNotification
    {
        protected readonly InterprocessNotificationSerializer InterprocessNotificationSerializer;
        public abstract byte[] ToPayload();
        public string JobId { get; set; }
        public string Path { get; set; }

        protected InterprocessNotification(InterprocessNotificationSerializer interprocessNotificationSerializer)
        {
            InterprocessNotificationSerializer = interprocessNotificationSerializer;
        }
    }
}
