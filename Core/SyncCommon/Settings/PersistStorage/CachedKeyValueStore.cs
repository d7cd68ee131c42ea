/*
 * In-memory key/value store keyed by setting name and used as a cache layer. Values are held as
 * boxed objects and cast back on read.
 */
using System.Collections.Generic;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.PersistStorage
{
    internal class CachedKeyValueStore : IKeyValueStore
    {
        internal readonly Dictionary<string, object> _cachedValues = new Dictionary<string, object>();

        public T GetValue<T>(StoreKey<T> storeKey)
        {
            if (!_cachedValues.ContainsKey(storeKey.Name))
            {
                throw new KeyNotFoundException();
            }
            // The cast throws InvalidCastException if the same name was stored under a different
            // T.
            return (T)_cachedValues[storeKey.Name];
        }

        public void SetValue<T>(StoreKey<T> storeKey, T value)
        {
            _cachedValues[storeKey.Name] = value;
        }

        public void RemoveKey(StoreKey storeKey)
        {
            if (_cachedValues.ContainsKey(storeKey.Name))
            {
                _cachedValues.Remove(storeKey.Name);
            }
        }

        public bool DoesKeyExist<T>(StoreKey<T> storeKey)
        {
            return _cachedValues.ContainsKey(storeKey.Name);
        }

        public T GetValueOrDefault<T>(StoreKey<T> storeKey, T defaultValue)
        {
            // Checking first keeps a missing key from reaching GetValue's KeyNotFoundException.
            if (!DoesKeyExist(storeKey)) return defaultValue;

            return GetValue(storeKey);
        }

    }
}
