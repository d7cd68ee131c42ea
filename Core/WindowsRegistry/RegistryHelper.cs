using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace JalvaRa.WindowsRegistry
{
    /// <summary>
    /// Reads, writes and removes registry values. Reads return -1 or null for a missing value;
    /// "impersonated" reads of HKCU go to the hive of the user the thread impersonates.
    /// </summary>
    public static class RegistryHelper
    {
        private const int KEY_READ = 0x20019;

        [DllImport("advapi32.dll")]
        private static extern int RegOpenCurrentUser(int samDesired, out SafeRegistryHandle phkResult);

        public static string GetString(RegistryKey baseKey, string path, string name, bool impersonated)
        {
            return GetValue(baseKey, path, name, impersonated) as string;
        }

        public static int GetIntFromRegistry(RegistryKey baseKey, string path, string name, bool impersonated)
        {
            var value = GetValue(baseKey, path, name, impersonated);
            // Any non-DWORD value, including a string "5", also gives -1. So a stored -1 reads the
            // same as a missing value.
            return value is int ? (int)value : -1;
        }

        public static object GetHKCUObjectUserImpersonated(string path, string name)
        {
            return GetValue(Registry.CurrentUser, path, name, true);
        }

        public static bool SetString(RegistryKey baseKey, string path, string name, string value)
        {
            return SetValue(baseKey, path, name, value, RegistryValueKind.String);
        }

        public static bool SetString32(RegistryHive hive, string path, string name, string value)
        {
            // The view chooses the 32- or 64-bit registry, which differ for redirected keys on
            // 64-bit Windows.
            return SetValue(hive, RegistryView.Registry32, path, name, value, RegistryValueKind.String);
        }

        public static bool SetString64(RegistryHive hive, string path, string name, string value)
        {
            return SetValue(hive, RegistryView.Registry64, path, name, value, RegistryValueKind.String);
        }

        public static bool SetExpandString32(RegistryHive hive, string path, string name, string value)
        {
            return SetValue(hive, RegistryView.Registry32, path, name, value, RegistryValueKind.ExpandString);
        }

        public static bool SetExpandString64(RegistryHive hive, string path, string name, string value)
        {
            return SetValue(hive, RegistryView.Registry64, path, name, value, RegistryValueKind.ExpandString);
        }

        public static bool SetInt32(RegistryHive hive, string path, string name, int value)
        {
            return SetValue(hive, RegistryView.Registry32, path, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Here 64 names the registry view; the value is still a 32-bit DWORD.
        /// </summary>
        public static bool SetInt64(RegistryHive hive, string path, string name, int value)
        {
            return SetValue(hive, RegistryView.Registry64, path, name, value, RegistryValueKind.DWord);
        }

        public static bool RemoveValueFromRegistry(RegistryKey baseKey, string path, string name)
        {
            try
            {
                using (var key = baseKey.OpenSubKey(path, true))
                {
                    // A missing value still returns true. False means a missing key or a failure
                    // such as denied write access.
                    key?.DeleteValue(name, false);
                    return key != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool RemoveValueFromRegistry(RegistryHive hive, string path, string name)
        {
            // The default view is the one matching the process's own bitness.
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            {
                return RemoveValueFromRegistry(baseKey, path, name);
            }
        }

        /// <summary>
        /// Deletes parentPath\keyName with all its subkeys; a missing key counts as removed.
        /// </summary>
        public static bool RemoveKeyFromRegistry(RegistryHive hive, string parentPath, string keyName)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var parent = baseKey.OpenSubKey(parentPath, true))
                {
                    // This returns true also when the parent or the key is missing.
                    parent?.DeleteSubKeyTree(keyName, false);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static object GetValue(RegistryKey baseKey, string path, string name, bool impersonated)
        {
            try
            {
                // The comparison is by name, so any key for HKEY_CURRENT_USER qualifies, but a
                // subkey of it does not. Other hives are read directly.
                var hive = impersonated && baseKey.Name == Registry.CurrentUser.Name ? OpenImpersonatedCurrentUser() : baseKey;
                try
                {
                    using (var key = hive.OpenSubKey(path))
                    {
                        return key?.GetValue(name);
                    }
                }
                finally
                {
                    // Only the hive opened here is disposed; the caller's key stays open.
                    if (hive != baseKey)
                    {
                        hive.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                // Every failure, including a failing RegOpenCurrentUser, reads as a missing value.
                return null;
            }
        }

        /// <summary>
        /// Registry.CurrentUser stays the hive of the process user; the impersonated user's hive
        /// is opened through RegOpenCurrentUser.
        /// </summary>
        private static RegistryKey OpenImpersonatedCurrentUser()
        {
            SafeRegistryHandle handle;
            // RegOpenCurrentUser returns a Win32 error code, which is 0 on success.
            var result = RegOpenCurrentUser(KEY_READ, out handle);
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }

            // The key takes over the handle, so disposing the key closes the handle.
            return RegistryKey.FromHandle(handle);
        }

        private static bool SetValue(RegistryKey baseKey, string path, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // CreateSubKey creates any missing keys on the path, and every failure returns
                // false.
                using (var key = baseKey.CreateSubKey(path))
                {
                    key.SetValue(name, value, kind);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool SetValue(RegistryHive hive, RegistryView view, string path, string name, object value, RegistryValueKind kind)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                return SetValue(baseKey, path, name, value, kind);
            }
        }
    }
}
