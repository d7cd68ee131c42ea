namespace SyncCommon.SyncEngine.ENS
{
    /// <summary>
    /// EnsConnected is 0, so a default-initialised value reads as connected.
    /// </summary>
    public enum EnsConnectionState
    {
        EnsConnected,
        EnsNotConnected,

        // The names the ENS client uses for the states above.
        Connected = EnsConnected,
        Disconnected = EnsNotConnected,
    }
}
