using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.Interfaces
{
    /// <summary>
    /// This is the read/write IKeyValueStore, which is suitable for the most common reason to use 
    /// an IKeyValueStore - read and write locally saved or roamed settings.
    /// </summary>
    public interface IKeyValueStore : IKeyValueStoreRetriever
    {
        /// <summary>
        /// The value type is fixed by the key's T, so a key cannot be written with a mismatched
        /// type.
        /// </summary>
        void SetValue<T>(StoreKey<T> storeKey, T value);

        /// <summary>
        /// Takes the non-generic StoreKey, so removal does not need the value type.
        /// </summary>
        void RemoveKey(StoreKey storeKey);
    }
}
