/*
 * Reads enterprise policy settings from the Policies subkey. GetValueImpersonate calls
 * RegistryHelper directly, with its final argument set to true, instead of going through the
 * registered getters.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using JalvaRa.WindowsRegistry;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.PersistStorage
{
    internal class WinSyncPolicyKeyValueStore : WinPersistKeyValueStore, IImpersonateKeyValueStore
    {
        private const string SyncPoliciesPath = @"Software\Policies\Obrotro\MeldaRix\EnterpriseSync";

        public WinSyncPolicyKeyValueStore()
        {
            KeyPath = SyncPoliciesPath;
        }

        public T GetValueImpersonate<T>(StoreKey<T> storeKey)
        {
            var type = typeof(T);
            if (type == typeof(int) || type == typeof(long))
            {
                var intValue = RegistryHelper.GetIntFromRegistry(BaseKey, KeyPath, storeKey.Name, true);
                // The long case widens the integer read from the registry, so 5 comes back as 5L;
                // the int case returns it unchanged.
                return type == typeof(long) ? (T)(object)(long)intValue : (T)(object)intValue;
            }

            if (type == typeof(bool))
            {
                var retval = RegistryHelper.GetIntFromRegistry(BaseKey, KeyPath, storeKey.Name, true);
                // Only the bool case treats -1 as missing; the int and long cases return -1 as is.
                // Any number other than 1, such as 0 or 2, reads as false.
                if (retval == -1)
                {
                    throw new KeyNotFoundException();
                }
                return (T)(object)(retval == 1);
            }
            return (T)(object)RegistryHelper.GetString(BaseKey, KeyPath, storeKey.Name, true);
        }
    }
}
