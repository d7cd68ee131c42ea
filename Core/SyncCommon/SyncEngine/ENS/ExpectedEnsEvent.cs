using System;

namespace SyncCommon.SyncEngine.ENS
{
    /// <summary>
    /// Something we are expecting to appear in the ENS stream.
    /// </summary>
    public class ExpectedEnsEvent : EnsEvent
    {
        public string ItemId { get; set; }
        public EnsEventType Action { get; set; }
        public string ApiCallName { get; set; }
        public DateTimeOffset ApiCallStarted { get; set; }
        public DateTimeOffset ApiCallEnded { get; set; }

        /// <summary>
        /// Ageing starts when the call ended, so long calls are not reported missed while still in
        /// flight.
        /// </summary>
        public DateTimeOffset ExpirationStartsAt => this.ApiCallEnded;

        public override string ToString()
        {
            return $"{ApiCallName}:{ItemId}:{Action}";
        }
    }
}
