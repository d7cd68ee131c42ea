/*
 * Progress notification that adds unsigned BytesDone and BytesTotal counts to the base JobId and
 * Path; ToPayload serializes the whole object with the shared serializer and returns the text as
 * UTF-8 bytes.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;
using System.Text;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess
{
    public class InterprocessProgressNotification : InterprocessNotification
    {
        public uint BytesDone { get; set; }
        public uint BytesTotal { get; set; }

        public InterprocessProgressNotification(InterprocessNotificationSerializer interprocessNotificationSerializer) : base(interprocessNotificationSerializer)
        {
        }

        public override byte[] ToPayload()
        {
            return Encoding.UTF8.GetBytes(InterprocessNotificationSerializer.FromNotification(this));
        }
    }
}
