namespace SyncCommon
{
    /// <summary>
    /// Names for the named kernel events and the pipe shared between processes; every process that
    /// opens one must use the same string.
    /// </summary>
    public static class Constants
    {
        public const string SyncEngineReadyEventName = @"Local\SyncEngineReadyEvent2";
        public const string CloseSyncEngineEventName = @"Global\SyncEngineCloseRequest2";
        public const string CloseSyncEventName = @"Global\SyncCloseRequest";
        public static readonly string ArgListenerPipeName = @"MeldaRix-Sync-Server";                 
    }
}
