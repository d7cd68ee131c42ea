/*
 * Logs how self-induced events were matched, through function tracing. A matched event goes to the
 * info level with its call start, call end and receipt times in time order. A missed event goes
 * out as an error with its call times and the connection state it was given. The detector's public
 * constructor appends one of these to its reporters.
 */
using JalvaRa.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SyncCommon.SyncEngine.ENS
{
    class SelfInducedEventLogger : ISelfInducedEventReporter
    {
        /// <summary>
        /// Omits the year and separates milliseconds with a colon, e.g. 03/14 09:05:07:042.
        /// </summary>
        private const string LogTimeFormat = "MM/dd HH:mm:ss:fff";

        private struct LabelAndTime
        {
            public string Label;
            public System.DateTimeOffset Time;

            public LabelAndTime(string label, System.DateTimeOffset time)
            {
                this.Label = label;
                this.Time = time;
            }

            public override string ToString()
            {
                return string.Format("{0}({1})", Label, Time.ToString(LogTimeFormat));
            }
        }

        public void ReportMatchedEvent(ExpectedEnsEvent expected, ReceivedEnsEvent received)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                // Sorting shows the real order of events. An echo can arrive before the call
                // returns: Received at 09:05:01 and CallEnd at 09:05:02 print Received second.
                var times = new List<LabelAndTime> { 
                    new LabelAndTime("CallStart", expected.ApiCallStarted), 
                    new LabelAndTime("CallEnd", expected.ApiCallEnded),
                    new LabelAndTime("Received", received.Received),                    
                }.OrderBy(t => t.Time).ToList();

                // The list always holds exactly three entries, so indexes 0 to 2 exist.
                trace.Log(FunctionTraceLevel.Info, $"Received self-induced ENS event {expected}, {times[0]} {times[1]} {times[2]}");
            }
            finally
            {
                trace.Exit();
            }
        }

        public void ReportMissedEvent(ExpectedEnsEvent expected, EnsConnectionState connectionState)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                var callStart = new LabelAndTime("CallStart", expected.ApiCallStarted);
                var callEnd = new LabelAndTime("CallEnd", expected.ApiCallEnded);
                // Logged as an error, not info, because the expected echo never arrived within the
                // detector's timeout.
                trace.Error($"Did not receive expected self-induced ENS event {expected}, {callStart} {callEnd}. Connected: {connectionState}");
            }
            finally
            {
                trace.Exit();
            }
        }
    }
}
