using System.Collections.Generic;
using Microsoft.Win32;
using JalvaRa.WindowsRegistry;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.PersistStorage
{
    /// <summary>
    /// Registry store: one value per name under BaseKey\KeyPath, HKCU\Software\Obrotro\MeldaRix\Sync
    /// unless a subclass moves it. bool and int are DWORDs (a bool is true for 1), long a QWORD and
    /// string[] a multi-string. A missing bool or number throws KeyNotFoundException, a missing
    /// string reads as null, and writing a null string removes the value.
    /// </summary>
    internal class WinPersistKeyValueStore : PersistKeyValueStoreBase, IKeyValueStore
    {
        protected const string SyncPath = @"Software\Obrotro\MeldaRix\Sync";

        public WinPersistKeyValueStore()
        {
            // A bool is stored as 1 or 0, and the reader takes only 1 as true.
            SetFunctions[typeof(bool)] = (name, v) => Write(name, (bool)v ? 1 : 0, RegistryValueKind.DWord);
            SetFunctions[typeof(int)] = (name, v) => Write(name, v, RegistryValueKind.DWord);
            SetFunctions[typeof(long)] = (name, v) => Write(name, v, RegistryValueKind.QWord);
            SetFunctions[typeof(string)] = (name, v) => Write(name, v, RegistryValueKind.String);
            SetFunctions[typeof(string[])] = (name, v) => Write(name, v, RegistryValueKind.MultiString);

            // These are unboxing casts, so a value stored as another kind throws
            // InvalidCastException. That includes a DWORD read as long, or a string.
            GetFunctions[typeof(bool)] = name => (int)Read(name, true) == 1;
            GetFunctions[typeof(int)] = name => (int)Read(name, true);
            GetFunctions[typeof(long)] = name => (long)Read(name, true);
            GetFunctions[typeof(string)] = name => Read(name, false) as string;
            GetFunctions[typeof(string[])] = name => Read(name, false) as string[];
        }

        protected string KeyPath { get; set; } = SyncPath;

        protected RegistryKey BaseKey { get; set; } = Registry.CurrentUser;

        public T GetValue<T>(StoreKey<T> storeKey)
        {
            return (T)Get(typeof(T), storeKey.Name);
        }

        public bool DoesKeyExist<T>(StoreKey<T> storeKey)
        {
            // This tests the value, not the key, and a value of any kind counts. So
            // GetValueOrDefault still throws for a bool, int or long stored as another kind.
            return Read(storeKey.Name, false) != null;
        }

        public T GetValueOrDefault<T>(StoreKey<T> storeKey, T defaultValue)
        {
            return DoesKeyExist(storeKey) ? GetValue(storeKey) : defaultValue;
        }

        public void SetValue<T>(StoreKey<T> storeKey, T value)
        {
            Set(typeof(T), storeKey.Name, value);
        }

        public void RemoveKey(StoreKey storeKey)
        {
            // Only the named value is removed; the key stays.
            RegistryHelper.RemoveValueFromRegistry(BaseKey, KeyPath, storeKey.Name);
        }

        private object Read(string name, bool required)
        {
            // A missing key gives null, just as a missing value does.
            using (var key = BaseKey.OpenSubKey(KeyPath))
            {
                var value = key?.GetValue(name);
                if (value == null && required)
                {
                    throw new KeyNotFoundException(name);
                }

                return value;
            }
        }

        private void Write(string name, object value, RegistryValueKind kind)
        {
            // A null value removes the registry value rather than writing it.
            if (value == null)
            {
                RegistryHelper.RemoveValueFromRegistry(BaseKey, KeyPath, name);
                return;
            }

            using (var key = BaseKey.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
