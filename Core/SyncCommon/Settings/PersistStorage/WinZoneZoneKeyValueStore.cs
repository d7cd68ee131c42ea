/*
 * Stores per-zone settings under a Zones registry subkey, one subkey per host. Setting Host
 * repoints KeyPath, so host srv1 gives Zones\srv1, and Host must be set before each read or write.
 * DeleteAllZones removes the whole Zones subkey from the current-user hive.
 */
using System.IO;
using Microsoft.Win32;
using JalvaRa.WindowsRegistry;
using SyncCommon.Settings.Interfaces;

namespace SyncCommon.Settings.PersistStorage
{
    internal class WinZoneZoneKeyValueStore : WinPersistKeyValueStore, IZoneKeyValueStore
    {
        private const string ZoneKeyPath = @"Software\Obrotro\MeldaRix\Zones";

        private string _host;

        public WinZoneZoneKeyValueStore()
        {
            KeyPath = ZoneKeyPath;
        }

        public string Host
        {
            get { return _host; }
            set
            {
                _host = value;
                KeyPath = $@"{ZoneKeyPath}\{_host}";
            }
        }

        public void DeleteAllZones()
        {
            // The path helpers split the registry path at its last backslash into the parent path
            // and the Zones leaf that gets deleted.
            var strBaseKey = Path.GetDirectoryName(ZoneKeyPath);
            var strSubKey = Path.GetFileName(ZoneKeyPath);
            const RegistryHive baseKey = RegistryHive.CurrentUser;
            RegistryHelper.RemoveKeyFromRegistry(baseKey, strBaseKey, strSubKey);
        }
    }
}
