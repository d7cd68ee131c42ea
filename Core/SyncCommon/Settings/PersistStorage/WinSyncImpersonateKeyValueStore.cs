namespace SyncCommon.Settings.PersistStorage
{
    /// <summary>
    /// The user's sync settings (HKCU\Software\Obrotro\MeldaRix\Sync) read through the policy
    /// store's impersonated reads, so a service sees the values of the user it impersonates.
    /// </summary>
    internal class WinSyncImpersonateKeyValueStore : WinSyncPolicyKeyValueStore
    {
        public WinSyncImpersonateKeyValueStore()
        {
            KeyPath = SyncPath;
        }
    }
}
