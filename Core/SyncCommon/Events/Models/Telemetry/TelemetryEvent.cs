using System;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace SyncCommon.Events.Models.Telemetry
{
    /// <summary>
    /// Reports one finished transfer: its kind and the file's size in bytes.
    /// </summary>
    public abstract class TelemetryEvent : ISyncEvent
    {
        public TransferType TransferType { get; set; }
        public long FileSize { get; set; }
    }

    public class TransferSucceededEvent : TelemetryEvent
    {
        public TimeSpan TimeTaken { get; set; }
    }

    public class TransferFailedEvent : TelemetryEvent
    {
        public string FailureReason { get; set; }
    }
}
