/*
 * Reports each expected ENS event as matched with a received one, or as missed along with the
 * connection state.
 */
namespace SyncCommon.SyncEngine.ENS
{
    public interface ISelfInducedEventReporter
    {
        void ReportMatchedEvent(ExpectedEnsEvent expected, ReceivedEnsEvent received);

        void ReportMissedEvent(ExpectedEnsEvent expected, EnsConnectionState connectionState);
    }
}
