/*
 * Proxy settings store that reads the ProxyConfig registry subkey by default and offers two
 * one-off lookups. GetValueFromLocalMachine switches BaseKey to HKEY_LOCAL_MACHINE for a single
 * read. GetGPOValue switches KeyPath to the Policies subkey for a single read. Each sets its value
 * back after the read so later calls use the usual location.
 */
using Microsoft.Win32;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.PersistStorage
{
    internal class WinProxyConfigKeyValueStore : WinPersistKeyValueStore, IProxyConfigKeyValueStore
    {
        private const string SyncProxyConfigPath = @"Software\Obrotro\MeldaRix\ProxyConfig";
        private const string SyncGPOProxyConfigPath = @"Software\Policies\Obrotro\MeldaRix\ProxyConfig";

        public WinProxyConfigKeyValueStore()
        {
            KeyPath = SyncProxyConfigPath;
        }

        public T GetValueFromLocalMachine<T>(StoreKey<T> storeKey)
        {
            BaseKey = Registry.LocalMachine;
            var retVal = (T)Get(typeof(T), storeKey.Name);
            BaseKey = Registry.CurrentUser;
            return retVal;
        }

        public T GetGPOValue<T>(StoreKey<T> storeKey) 
        {
            KeyPath = SyncGPOProxyConfigPath;
            var retVal = (T)Get(typeof(T), storeKey.Name);
            KeyPath = SyncProxyConfigPath;
            return retVal;
        }
    }
}
