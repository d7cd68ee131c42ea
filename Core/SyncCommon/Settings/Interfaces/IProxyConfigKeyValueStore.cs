using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.Interfaces
{
    /// <summary>
    ///     Keyvaluestore. Warning: The syncengine requires an Impersonating GetValue here. This is up to the client
    ///     to implement, but the method will be called via this interface nonetheless, so it should be implemented
    ///     to read the value of the non current user in such a way that it is meaningful, i.e. actually the user on the machine
    ///     Used for device wide proxy settings configuration.
    /// </summary>
    public interface IProxyConfigKeyValueStore : IKeyValueStore
    {
        /// <summary>
        /// Reads the machine-wide value instead of the per-user one, for proxy settings that apply
        /// to the whole device.
        /// </summary>
        T GetValueFromLocalMachine<T>(StoreKey<T> storeKey);
        /// <summary>
        /// Reads the value set by Group Policy, kept apart from the user and machine values so
        /// callers can decide which takes precedence.
        /// </summary>
        T GetGPOValue<T>(StoreKey<T> storeKey);
    }
}
