/*
 * Exposes the sync settings as typed properties. Each property passes its value name and a type to
 * GetValue, and the type picks the registry reader: bool, int, or string for anything else.
 * WipeSettings deletes the whole Sync key, and SetDeviceId writes a single string value back under
 * it.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.Sync.Unlink.Interfaces;

namespace Obrotro.Sync.Unlink
{
    /// <summary>
    /// Reads values under HKCU\Software\Obrotro\MeldaRix\Sync and caches each one on first read.
    /// Later reads return the cached value even after WipeSettings, so values read before a wipe
    /// stay available.
    /// </summary>
    internal class SyncRegistryAccessor
    {
        private readonly IRegistryWrapper _registryWrapper;

        internal const string ConfiguredSubdomain = "ConfiguredSubdomain";
        internal const string ConfiguredTld = "ConfiguredTLD";
        internal const string ConfiguredUserName = "ConfiguredUserName";
        internal const string FavoriteFoldersRootLocation = "FavoriteFoldersRootLocation";
        internal const string UserIsConfigured = "IsConfigured";
        internal const string PersonalFolderRootLocation = "PersonalFolderRootLocation";
        internal const string SharedFoldersRootLocation = "SharedFoldersRootLocation";
        internal const string SyncRootLocation = "SyncRootLocation";
        internal const string SyncDeviceId = "DeviceId";

        private const string KeyPath = @"Software\Obrotro\MeldaRix\Sync";
        /// <summary>
        /// This is keyed by value name and never cleared. Whatever the reader returns is stored,
        /// null included, and ContainsKey then treats it as cached.
        /// </summary>
        internal readonly Dictionary<string, object> CachedValues = new Dictionary<string, object>();

        public SyncRegistryAccessor(IRegistryWrapper registryWrapper)
        {
            _registryWrapper = registryWrapper;
        }

        /// <summary>
        /// RegistryWrapper.GetBool gives true only when the stored integer is exactly 1. A missing
        /// or other value reads as false.
        /// </summary>
        public virtual bool IsConfigured => (bool) GetValue(UserIsConfigured, typeof(bool));

        public virtual string Subdomain => (string) GetValue(ConfiguredSubdomain, typeof(string));

        public virtual string Tld => (string) GetValue(ConfiguredTld, typeof(string));

        public virtual string Username => (string) GetValue(ConfiguredUserName, typeof(string));

        public virtual string RootLocation => (string)GetValue(SyncRootLocation, typeof(string));

        public virtual string SharedFoldersLocation => (string)GetValue(SharedFoldersRootLocation, typeof(string));

        public virtual string PersonalFolderLocation => (string)GetValue(PersonalFolderRootLocation, typeof(string));

        public virtual string FavoriteFoldersLocation => (string)GetValue(FavoriteFoldersRootLocation, typeof(string));

        public virtual string DeviceId => (string)GetValue(SyncDeviceId, typeof(string));

        /// <summary>
        /// Splits the key path into its parent and last segment. For example,
        /// Software\Obrotro\MeldaRix\Sync gives Software\Obrotro\MeldaRix and Sync, and that
        /// whole Sync key is then deleted.
        /// </summary>
        public virtual void WipeSettings()
        {
            var parent = Path.GetDirectoryName(KeyPath);
            var registryKey = Path.GetFileName(KeyPath);

            _registryWrapper.RemoveKey(parent, registryKey);
        }

        /// <summary>
        /// This writes straight to the registry and does not touch CachedValues. On this instance,
        /// a DeviceId already read keeps returning the cached value.
        /// </summary>
        public virtual bool SetDeviceId(string deviceId)
        {
            return _registryWrapper.SetString(KeyPath, SyncDeviceId, deviceId);
        }

        /// <summary>
        /// On the first call for a name, the value is read and stored. Every later call returns the
        /// stored entry, even if the requested type differs from the one used the first time.
        /// </summary>
        internal object GetValue(string keyName, System.Type objectType)
        {
            if (!CachedValues.ContainsKey(keyName))
            {
                if (objectType == typeof(bool))
                {
                    CachedValues[keyName] = _registryWrapper.GetBool(KeyPath, keyName);
                }
                else if (objectType == typeof(int))
                {
                    CachedValues[keyName] = _registryWrapper.GetInt(KeyPath, keyName);
                }
                else
                {
                    CachedValues[keyName] = _registryWrapper.GetString(KeyPath, keyName);
                }
            }

            return CachedValues[keyName];
        }
    }
}
