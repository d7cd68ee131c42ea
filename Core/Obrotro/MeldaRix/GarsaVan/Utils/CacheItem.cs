using System;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    /// <summary>
    /// Wrapper for an item in the cache to store the result and an expiration date
    /// </summary>
    /// <typeparam name="T"></typeparam>
    class CacheItem<T>
    {
        public T Value { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        /// <summary>
        /// Local clock comparison; an entry is still valid at exactly ExpiresAt.
        /// </summary>
        public bool IsExpired { get { return (DateTimeOffset.Now > ExpiresAt); } }
    }
}
