/*
 * Job-state notification that carries an integer State, an SfResult and a DebugString on top of
 * the JobId and Path from its base class.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;
using JalvaRa.SyncEngine;
using System.Text;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess
{
    public class InterprocessJobStateNotification : InterprocessNotification
    {
        public int State { get; set; }
        public SfResult Result { get; set; }
        public string DebugString { get; set; }

        public InterprocessJobStateNotification(InterprocessNotificationSerializer interprocessNotificationSerializer) : base(interprocessNotificationSerializer)
        {
        }

        public override byte[] ToPayload()
        {
            // Serializes this object through the shared serializer, then encodes the resulting
            // text as UTF-8 bytes.
            return Encoding.UTF8.GetBytes(InterprocessNotificationSerializer.FromNotification(this));
        }
    }
}
