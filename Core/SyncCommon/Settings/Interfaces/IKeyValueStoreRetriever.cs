using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.Interfaces
{
    /// <summary>
    /// Read-only key value store <c>IKeyValueStoreRetriever</c>
    /// </summary>
    public interface IKeyValueStoreRetriever
    {
        /// <summary>
        /// @TLDR - Prefer <see cref="GetValueOrDefault{T}(StoreKey{T},T)" /> for non-roaming settings
        /// and <see cref="GetValue{T}(StoreKey{T})" /> for roaming settings. (Or program your implementation to make this interface behave similarly)
        /// 
        /// Predicated on _any_ backing store, GetValue returns <typeparamref name="T"/> 
        ///  
        /// Be careful with reading from any <c>IKeyValueStore</c>, and know the origin.
        /// Silently returning null is risky.
        /// 
        /// A default store called by ProcessKeyValueStore will never throw, though its value may be meaningless or null.
        /// For a roaming store, prefer GetValue, which will throw if the key doesn't exist and make you handle it, 
        /// </summary>
        /// <param name="storeKey">The StoreKey</param>
        /// <typeparam name="T">
        /// Be explicit and use the correct storeKey, as opposed to StoreKeySafeObject
        /// We want to be able to apply any required typecasting on the value we get back
        /// if needed, in any given implementation. e.g. FromFile
        /// </typeparam>
        /// <returns>null if that object was never stored</returns>
        T GetValue<T>(StoreKey<T> storeKey);

        /// <summary>
        /// Check existence before calling Get
        /// The main reason for this existing is that it makes it clear to the
        /// implementer that a null value is valid to store in a given ProcessKeyValueStore
        /// so that for backward compatibility we don't have to make some other assumption that
        /// we explicitly cover here. Has the awkward side effect of 1 store call per get.
        /// </summary>
        /// <param name="storeKey">The key to read</param>
        /// <typeparam name="T">type of key</typeparam>
        /// <returns>true/false</returns>
        bool DoesKeyExist<T>(StoreKey<T> storeKey);

        /// <summary>
        /// Default variant of GetValue. Fine for local settings objects.
        /// </summary>
        /// <param name="storeKey"></param>
        /// <param name="defaultValue"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        T GetValueOrDefault<T>(StoreKey<T> storeKey, T defaultValue);
    }
}
