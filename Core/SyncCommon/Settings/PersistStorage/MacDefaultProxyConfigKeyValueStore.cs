/*
 * Proxy configuration store that adds the local-machine and policy lookups to the inert base
 * store; both return default(T), so callers get null, 0 or false.
 */
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.PersistStorage
{
    internal class MacDefaultProxyConfigKeyValueStore : MacDefaultKeyValueStore, IProxyConfigKeyValueStore
    {
        public T GetValueFromLocalMachine<T>(StoreKey<T> storeKey)
        {
            return default(T); // Not supported
        }

        public T GetGPOValue<T>(StoreKey<T> storeKey) 
        {
            return default(T); // Not supported
        }
    }
}
