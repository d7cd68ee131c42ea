/*
 * Shared names for cross-process events and the argument listener pipe, plus macOS Gestalt
 * selectors for reading the system version parts.
 */
namespace SyncCommon
{
    public static class Constants
    {
        public const string SyncEngineReadyEventName = @"Local\SyncEngineReadyEvent2";
        /// <summary>
        /// The Global\ prefix makes this event visible across all sessions; the Local\ ready event
        /// is per session.
        /// </summary>
        public const string CloseSyncEngineEventName = @"Global\SyncEngineCloseRequest2";
        public const string CloseSyncEventName = @"Global\SyncCloseRequest";
        public static readonly string ArgListenerPipeName = @"MeldaRix-Sync-Server";                 

        // Gestalt selectors of the macOS version parts: 'sys1', 'sys2' and 'sys3'.
        public const int gestaltSystemVersionMajor = 0x73797331;
        public const int gestaltSystemVersionMinor = 0x73797332;
        public const int gestaltSystemVersionBugFix = 0x73797333;
    }
}
