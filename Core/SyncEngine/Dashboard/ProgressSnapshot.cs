/*
 * Holds byte and item totals with done counts, plus the estimated time remaining.
 */
using System;

namespace JalvaRa.SyncEngine.Dashboard
{
    public struct ProgressSnapshot
    {
        public Int64 BytesTotal;
        public Int64 BytesDone;
        public Int32 ItemsTotal;
        public Int32 ItemsDone;
        public TimeSpan TimeRemaining;
    }
}
