/*
 * Persists typed settings through DefaultsHelper and picks one of two application domains from
 * each key's name. The constructor fills the base class's SetFunctions and GetFunctions tables,
 * and a local DoesExistFunctions table, with one delegate per supported type. GetValue and
 * SetValue then dispatch on typeof(T) through the base Get and Set. Names listed in
 * MacSyncEngineDomain go to the SyncEngine domain and every other name goes to SfDesktop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;
using JalvaRa.MacDefaults;

namespace SyncCommon.Settings.PersistStorage
{
    internal class MacPersistKeyValueStore : PersistKeyValueStoreBase, IKeyValueStore
    {
        /// <summary>
        /// These names make up MacSyncEngineDomain below. Matching is exact and case-sensitive, so
        /// "deviceid" would go to SfDesktop.
        /// </summary>
        private const string AnalyticsClientId = "AnalyticsClientID";
        private const string DeviceId = "DeviceId";
        private const string IsRemoteWiped = "IsRemoteWiped";
        private const string LastEnteredAuthUserName = "LastEnteredAuthUserName";
        private const string LastHeartbeat = "LastHeartbeat";
        private const string WipeToken = "WipeToken";
        private const string EnableFileLocking = "EnableFileLocking";
        private const string RequireLoginOnDownload = "RequireLoginOnDownload";
        private const string UseDotNetSamlDance = "UseDotNetSAMLDance";
        private const string CustomSharedSecret = "CustomSharedKey";

        // Keys to be stored in this store
        private static readonly ICollection<string> MacSyncEngineDomain = new string[] {
            AnalyticsClientId,
            DeviceId,
            IsRemoteWiped,
            LastEnteredAuthUserName,
            LastHeartbeat,
            WipeToken,
            EnableFileLocking,
            RequireLoginOnDownload,
            UseDotNetSamlDance,
            CustomSharedSecret
        };

        /// <summary>
        /// Answers whether a key exists, per value type. string[] has a getter but no entry here,
        /// so DoesKeyExist throws for it, while GetValueOrDefault skips the check.
        /// </summary>
        private readonly Dictionary<Type, Func<string, bool>> DoesExistFunctions = new Dictionary<Type, Func<string, bool>>();

        public MacPersistKeyValueStore()
        {
            // Set functions
            SetFunctions[typeof(bool)] = (keyName, v) =>
            {
                // The unboxing cast needs the object to be exactly a bool; the generic SetValue
                // ensures this because the delegate is chosen by typeof(T).
                bool value = (bool) v;
                var appDomain = GetAppDomain(keyName);
                DefaultsHelper.SaveBooleanValue(appDomain, keyName, value);
            };
            SetFunctions[typeof(int)] = ((keyName, v) =>
            {
                int value = (int) v;
                // The int is widened to long because ints and longs share the same numeric
                // storage.
                DefaultsHelper.SaveNumericValue(GetAppDomain(keyName), keyName, Convert.ToInt64(value));
            });
            SetFunctions[typeof(long)] = ((keyName, v) =>
            {
                long value = (long)v;
                DefaultsHelper.SaveNumericValue(GetAppDomain(keyName), keyName, value);
            });
            SetFunctions[typeof(string)] = ((keyName, v) =>
            {
                string value = (string) v;
                DefaultsHelper.SaveStringValue(GetAppDomain(keyName), keyName, value);
            });

            // Get functions
            GetFunctions[typeof(bool)] = ((keyName) =>
            {
                // wasRetrieved is ignored here, so a missing key reads as whatever the helper
                // returns; presence is answered only by DoesExistFunctions.
                var wasRetrieved = false;
                return DefaultsHelper.GetBooleanValue(GetAppDomain(keyName), keyName, ref wasRetrieved);
            });
            GetFunctions[typeof(int)] = ((keyName) =>
            {
                var wasRetrieved = false;
                // An int key reads the same numeric storage as a long and narrows the result to
                // int.
                return (int)DefaultsHelper.GetNumericValue(GetAppDomain(keyName), keyName, ref wasRetrieved);
            });
            GetFunctions[typeof(long)] = ((keyName) =>
            {
                var wasRetrieved = false;
                return DefaultsHelper.GetNumericValue(GetAppDomain(keyName), keyName, ref wasRetrieved);
            });
            GetFunctions[typeof(string)] = ((keyName) => DefaultsHelper.GetStringValue(GetAppDomain(keyName), keyName));
            // A string[] is read as one stored string wrapped in a one-element array, so "proxy"
            // becomes {"proxy"}; an empty or missing value gives null. No setter is registered for
            // string[], so Set throws TypeAccessException for it.
            GetFunctions[typeof(string[])] = ((keyName) =>
            {
                var strValue = DefaultsHelper.GetStringValue(GetAppDomain(keyName), keyName);
                if (!string.IsNullOrEmpty(strValue))
                    return new string[] { strValue };

                return null;
            });

            DoesExistFunctions[typeof(bool)] = keyName =>
            {
                var wasRetrieved = false;
                DefaultsHelper.GetBooleanValue(GetAppDomain(keyName), keyName, ref wasRetrieved);
                return wasRetrieved;
            };
            DoesExistFunctions[typeof(int)] = keyName =>
            {
                var wasRetrieved = false;
                DefaultsHelper.GetNumericValue(GetAppDomain(keyName), keyName, ref wasRetrieved);
                return wasRetrieved;
            };
            DoesExistFunctions[typeof(long)] = keyName =>
            {
                var wasRetrieved = false;
                DefaultsHelper.GetNumericValue(GetAppDomain(keyName), keyName, ref wasRetrieved);
                return wasRetrieved;
            };
            // An empty stored string counts as absent, so a key set to "" reports false and
            // GetValueOrDefault returns the default for it.
            DoesExistFunctions[typeof(string)] = keyName => !string.IsNullOrEmpty(DefaultsHelper.GetStringValue(GetAppDomain(keyName), keyName));
        }

        public T GetValue<T>(StoreKey<T> storeKey)
        {
            return (T)Get(typeof(T), storeKey.Name);
        }

        public void SetValue<T>(StoreKey<T> storeKey, T value)
        {
            Set(typeof(T), storeKey.Name, value);
        }

        public void RemoveKey(StoreKey storeKey)
        {
            DefaultsHelper.RemoveValue(GetAppDomain(storeKey.Name), storeKey.Name);
        }

        /// <summary>
        /// Every delegate and RemoveKey route through here, so a given name is written, read and
        /// removed in the same domain.
        /// </summary>
        private static SfAppDomain GetAppDomain(string keyName)
        {
            if (MacSyncEngineDomain.Contains(keyName))
            {
                return SfAppDomain.SyncEngine;
            }
            return SfAppDomain.SfDesktop;
        }

        public bool DoesKeyExist<T>(StoreKey<T> storeKey)
        {
            var type = typeof(T);
            // Unlike GetValueOrDefault, this throws for an unsupported type such as string[]
            // instead of answering false.
            if (!DoesExistFunctions.ContainsKey(type))
                throw new TypeAccessException($"Type {type} is not supported for testing existence");

            return DoesExistFunctions[type](storeKey.Name);
        }

        public T GetValueOrDefault<T>(StoreKey<T> storeKey, T defaultValue)
        {
            try
            {
                // When no existence check is registered for T, as with string[], the value is read
                // directly. Any exception, including TypeAccessException or a failed cast, becomes
                // the default.
                if (DoesExistFunctions.ContainsKey(typeof(T)) && !DoesExistFunctions[typeof(T)](storeKey.Name))
                    return defaultValue;
                return GetValue(storeKey);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
