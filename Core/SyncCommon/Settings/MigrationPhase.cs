namespace SyncCommon.Settings
{
    /// <summary>
    /// Where the migration to the new folder layout stands; NotStarted (0) is also what a missing
    /// value reads as.
    /// </summary>
    public enum MigrationPhase
    {
        NotStarted = 0,
        LocalFolders,
        SyncConfigFile,
        PrimeDB,
        Registry,
        Completed,
        Succeed,
        AbortedFolderMigrationFailed,
        NotNeeded,
        PICO_MAINTAIN,
        MIGRATION_NOT_IN_PROGRESS
    }
}
