namespace JalvaRa.API
{
    /// <summary>
    /// Other is 0, so an unset or default-initialised SyncReason reads as Other.
    /// </summary>
    public enum SyncReason
    {
        Other = 0,
        Transfer,
        UI,
        IPC,
        StartupSync,
        ManualSync,
        EnsTriggeredSync, //E.g., because a change notification was received
        FailsafeTimerSync,
        FilesystemTriggeredSync,
        CapabilitiesCheck,
        UnitTest,
        WipeCheck,
        ClientApiCheckWipe,

        // The name the engine uses for the reason above.
        SyncUserCapabilitiesManager = CapabilitiesCheck
    }
}
