using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.Interfaces
{
    /// <summary>
    /// This replicats the old behaviour of UserSettings pre unification into IKeyValueStore
    /// </summary>
    public interface IImpersonateKeyValueStore : IKeyValueStore
    {
        /// <summary>
        /// Reads the value as another user sees it, not as the current process identity does.
        /// </summary>
        T GetValueImpersonate<T>(StoreKey<T> storeKey);
    }
}
