namespace SyncCommon.SyncEngine.ENS
{
    /// <summary>
    /// EnsConnected is 0, so a default-initialised value reads as connected.
    /// </summary>
    public enum EnsConnectionState
    {
        EnsConnected,
        EnsNotConnected,
    }
}
