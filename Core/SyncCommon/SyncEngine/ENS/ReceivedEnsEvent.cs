/*
 * Records one incoming event's item, action and arrival time, for pairing with an expected event
 * of the same item and action.
 */
using System;
using System.Linq;

namespace SyncCommon.SyncEngine.ENS
{
    /// <summary>
    /// An event received from the ENS stream.
    /// </summary>
    public class ReceivedEnsEvent : EnsEvent
    {
        public string ItemId { get; set; }
        public EnsEventType Action { get; set; }
        public DateTimeOffset Received { get; set; }

        /// <summary>
        /// Expiry counts from arrival, so an unmatched received event is dropped one timeout after
        /// it came in.
        /// </summary>
        public DateTimeOffset ExpirationStartsAt => this.Received;

        public override string ToString()
        {
            return $"{ItemId}:{Action}";
        }
    }
}
