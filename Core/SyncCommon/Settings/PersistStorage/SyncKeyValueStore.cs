/*
 * Layers a cache over a persistent store. CachedKey<T> keys are read from the cache first and
 * filled from the persistent store on a miss, while other keys go straight to the persistent
 * store. Writes always reach the persistent store, and RemoveKey clears both stores so a cached
 * copy does not outlive the persisted value.
 */
using System.Collections.Generic;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.PersistStorage
{
    internal class SyncKeyValueStore : IKeyValueStore
    {
        private readonly IKeyValueStore _persistKeyValueStore;

        private readonly IKeyValueStore _cacheKeyValueStore;

        public SyncKeyValueStore(IKeyValueStore persistKeyValueStore, IKeyValueStore cacheKeyValueStore)
        {
            _persistKeyValueStore = persistKeyValueStore;
            _cacheKeyValueStore = cacheKeyValueStore;
        }

        public T GetValue<T>(StoreKey<T> storeKey)
        {
            T ret;
            if (storeKey is CachedKey<T>)
            {
                try
                {
                    ret = _cacheKeyValueStore.GetValue(storeKey);
                }
                catch (KeyNotFoundException)
                {
                    // If the persistent store also lacks the key, its exception propagates and
                    // nothing is cached.
                    ret = _persistKeyValueStore.GetValue(storeKey);
                    _cacheKeyValueStore.SetValue(storeKey, ret);
                }
            }
            else
            {
                ret = _persistKeyValueStore.GetValue(storeKey);
            }
            return ret;
        }

        public void SetValue<T>(StoreKey<T> storeKey, T value)
        {
            if (storeKey is CachedKey<T>)
            {
                _cacheKeyValueStore.SetValue(storeKey, value);
            }

            _persistKeyValueStore.SetValue(storeKey, value);
        }

        public void RemoveKey(StoreKey storeKey)
        {
            _cacheKeyValueStore.RemoveKey(storeKey);
            _persistKeyValueStore.RemoveKey(storeKey);
        }

        public bool DoesKeyExist<T>(StoreKey<T> storeKey)
        {
            // Only the persistent store is asked, so a value held only in the cache reports false.
            return _persistKeyValueStore.DoesKeyExist(storeKey);
        }

        public T GetValueOrDefault<T>(StoreKey<T> storeKey, T defaultValue)
        {
            var finalValue = defaultValue;

            if (storeKey is CachedKey<T> && _cacheKeyValueStore.DoesKeyExist(storeKey))
            {
                finalValue = _cacheKeyValueStore.GetValue(storeKey);
            }
            else if (_persistKeyValueStore.DoesKeyExist(storeKey))
            {
                finalValue = _persistKeyValueStore.GetValue(storeKey);
                // This fills the cache for any key kind, not only CachedKey, so a PersistKey value
                // read here also ends up in the cache.
                _cacheKeyValueStore.SetValue(storeKey, finalValue);
            }
            return finalValue;
        }
    }
}
