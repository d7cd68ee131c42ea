/*
 * Adapts RegistryHelper calls to IRegistryWrapper. Most calls act on Section, which defaults to
 * HKEY_CURRENT_USER. GetString always reads HKEY_CURRENT_USER, whatever Section holds. GetBool is
 * true only when the stored integer is exactly 1.
 */
using Obrotro.Sync.Unlink.Interfaces;
using Microsoft.Win32;
using JalvaRa.WindowsRegistry;

namespace Obrotro.Sync.Unlink.Wrappers
{
    internal class RegistryWrapper : IRegistryWrapper
    {
        public RegistryKey Section { get; set; } = Registry.CurrentUser;

        public string GetString(string keyPath, string keyName)
        {
            return RegistryHelper.GetString(Registry.CurrentUser, keyPath, keyName,false);
        }

        public int GetInt(string keyPath, string keyName)
        {
            return RegistryHelper.GetIntFromRegistry(Section, keyPath, keyName, false);
        }

        public bool GetBool(string keyPath, string keyName)
        {
            return (RegistryHelper.GetIntFromRegistry(Section, keyPath, keyName, false) == 1);
        }

        public bool SetString(string keyPath, string keyName, string value)
        {
            return RegistryHelper.SetString(Section, keyPath, keyName, value);
        }

        public void Remove(string keyPath, string keyName)
        {
            RegistryHelper.RemoveValueFromRegistry(Section, keyPath, keyName);
        }

        public void RemoveKey(string parentPath, string keyName)
        {
            // RemoveKey takes a hive instead of a key. The current-user section maps to
            // CurrentUser, and any other Section value maps to LocalMachine.
            RegistryHelper.RemoveKeyFromRegistry(Section == Registry.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, parentPath, keyName);
        }
    }
}
