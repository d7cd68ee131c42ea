/*
 * Store whose reads report nothing and whose writes have no effect. Lookups give default(T) or the
 * supplied default, DoesKeyExist always answers false, and SetValue and RemoveKey return without
 * doing anything.
 */
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;
using JalvaRa.MacDefaults;

namespace SyncCommon.Settings.PersistStorage
{
    internal class MacDefaultKeyValueStore : IKeyValueStore
    {
        public T GetValue<T>(StoreKey<T> storeKey)
        {
            return default(T); // Not supported
        }

        public bool DoesKeyExist<T>(StoreKey<T> storeKey)
        {
            return false;
        }

        public T GetValueOrDefault<T>(StoreKey<T> storeKey, T defaultValue)
        {
            return defaultValue; // Not supported
        }

        public void SetValue<T>(StoreKey<T> storeKey, T value)
        {
            // Not supported
        }

        public void RemoveKey(StoreKey storeKey)
        {
            // Not supported
        }
    }
}
