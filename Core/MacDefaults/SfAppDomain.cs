namespace JalvaRa.MacDefaults
{
    /// <summary>
    /// The preferences domains of the Mac client: the sync engine's and the desktop app's.
    /// </summary>
    public enum SfAppDomain
    {
        SyncEngine,
        SfDesktop
    }
}
