/*
 * The same policy store, reading from HKEY_LOCAL_MACHINE instead of the parent's base key.
 */
using Microsoft.Win32;

namespace SyncCommon.Settings.PersistStorage
{
    internal class WinSyncPolicyLocalMachineKeyValueStore : WinSyncPolicyKeyValueStore
    {
        public WinSyncPolicyLocalMachineKeyValueStore()
        {
            BaseKey = Registry.LocalMachine;
        }
    }
}
