namespace Obrotro.MeldaRix.GarsaVan.Status.System.Enumerations
{
    /// <summary>
    /// What happened to the system; each status maps the operations it accepts to the next
    /// status.
    /// </summary>
    public enum Operation
    {
        CompleteAuthenticationForRestrictedZone,
        CompleteInitialization,
        CompleteMeldaRixUserAuthentication,
        CompleteOrCancelMigration,
        CompleteRestrictedZoneAuthentication,
        CompleteSyncConfiguration,
        CompleteSyncing,
        ConnectNetwork,
        ConnectToMeldaRix,
        DisableSyncForMeldaRixAccount,
        DowngradeMeldaRixUserToClient,
        EnableSyncForMeldaRixAccount,
        FailMeldaRixUserAuthentication,
        FailMigration,
        FailNetworkConnection,
        FailRestrictedZoneAuthentication,
        LinkMeldaRixAccount,
        PauseByUserSync,
        PutAccountIntoMaintenanceMode,
        PutSyncIntoUnrecoverableErrorState,
        RecoverFromAccountMaintenance,
        RefreshMeldaRixToken,
        ResumeByUserSync,
        ResumeSyncing,
        StartDashboardDataInitialization,
        StartMigration,
        StartSyncing,
        StartWiping,
        UnconfigureSync
    }
}
