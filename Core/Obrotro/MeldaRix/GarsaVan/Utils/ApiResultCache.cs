using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    /// <summary>
    /// Thread-safe keyed cache whose entries expire after a set number of seconds; default 1800
    /// seconds is 30 minutes.
    /// </summary>
    class ApiResultCache<T>
    {
        private ConcurrentDictionary<string, CacheItem<T>> _cache;
        private int _iCacheDurationInSeconds;

        public ApiResultCache() : this(1800)
        {
        }

        public ApiResultCache(int durationInSeconds)
        {
            _cache = new ConcurrentDictionary<string, CacheItem<T>>();
            _iCacheDurationInSeconds = durationInSeconds;
        }

        /// <summary>
        /// Adds to the cache with the default duration
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddOrUpdate(string key, T value)
        {
            // Expiry is measured from the time of the add, so updating a key restarts its
            // lifetime.
            AddOrUpdate(key, value, _iCacheDurationInSeconds);
        }
        
        /// <summary>
        /// Add to the cache and overwrite if already present
        /// </summary>
        /// <param name="key">The key for insertion and look ups</param>
        /// <param name="value">The value to store in cache</param>
        /// <param name="durationInSeconds">Duration to store the value for before expiring</param>
        public void AddOrUpdate(string key, T value, int durationInSeconds)
        {
            //Wrapper item to hold the cached value and when it should expire
            var item = new CacheItem<T>
            {
                Value = value,
                ExpiresAt = DateTimeOffset.Now.AddSeconds(durationInSeconds)
            };

            //If the value is not in the cache, then insert it, else, overwrite what is there using the update function
            _cache.AddOrUpdate(key, item, (key2, oldValue) => { return item; });
        }

        /// <summary>
        /// Get a cache item that may be expired, but you need to check.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public CacheItem<T> GetIncludingExpired(string key)
        {
            // Another thread can remove the key between these two calls, making the indexer throw.
            if (_cache.ContainsKey(key))
            {
                return _cache[key];
            }
            return null;
        }
        /// <summary>
        /// Gets the cached value of a given key, will not return expired values
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public CacheItem<T> Get(string key)
        {   
            var cachedItem = GetIncludingExpired(key); //Try to get the item from the map using the key
            // Expired entries are not removed, only hidden from this call; they stay in the
            // dictionary.
            if (cachedItem != null && cachedItem.IsExpired)
            {
                return null;
            }
            return cachedItem;
        }
    }
}
