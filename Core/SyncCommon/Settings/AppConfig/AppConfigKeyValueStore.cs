/*
 * Reads settings from the executable's configuration file into a string dictionary on first use
 * and returns them converted to the requested type. GetValue and DoesKeyExist both fill the
 * dictionary lazily through GetValuesFromConfig. That method copies the appSettings entries and
 * then the client settings of the userSettings group. GetValueOrDefault wraps GetValue, so a
 * missing key or any other failure becomes the caller's default.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.AppConfig
{
    internal class AppConfigKeyValueStore : IKeyValueStoreRetriever
    {
        /// <summary>
        /// Null until the first lookup fills it; once filled it is not reloaded here.
        /// </summary>
        internal Dictionary<string, string> _keyValues;

        public T GetValue<T>(StoreKey<T> storeKey)
        {
            if (_keyValues == null)
            {
                GetValuesFromConfig();
            }
            if (!_keyValues.ContainsKey(storeKey.Name))
            {
                throw new KeyNotFoundException();
            }

            var stringVal = _keyValues[storeKey.Name];
            var type = typeof(T);

            if (type == typeof(int))
            {
                int intVal;
                // TryParse leaves 0 when the text is not a number, so "abc" reads as 0 rather than
                // throwing; the uint and bool branches behave the same way, giving 0 and false.
                int.TryParse(stringVal, out intVal);
                return (T)(object) intVal;
            }
            if (type == typeof(uint))
            {
                uint uIntVal;
                uint.TryParse(stringVal, out uIntVal);
                return (T)(object) uIntVal;
            }
            if (type == typeof(bool))
            {
                bool boolVal;
                bool.TryParse(stringVal, out boolVal);
                return (T)(object) boolVal;
            }
            // Any other T gets the raw string. The cast throws InvalidCastException for a type a
            // string cannot be converted to, such as long, and GetValueOrDefault turns that into
            // the default.
            return (T)(object) stringVal;
        }

        public bool DoesKeyExist<T>(StoreKey<T> storeKey)
        {
            if (_keyValues == null)
            {
                GetValuesFromConfig();
            }
            return _keyValues.ContainsKey(storeKey.Name);
        }

        public T GetValueOrDefault<T>(StoreKey<T> storeKey, T defaultValue)
        {
            try
            {
                return GetValue(storeKey);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        protected virtual void GetValuesFromConfig()
        {
            _keyValues = new Dictionary<string, string>();

            // get values from app.config
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            
            foreach (KeyValueConfigurationElement setting in config.AppSettings.Settings)
            {
                _keyValues.Add(setting.Key, setting.Value);
            }

            LoadConfigurationSettingsGroup(config, "userSettings");
        }

        private void LoadConfigurationSettingsGroup(Configuration config, string name)
        {
            try
            {
                var userSetting = config.SectionGroups[name];
                if (userSetting != null)
                {
                    // Only this one named client settings section inside the group is read.
                    var monitorSetting = ((ClientSettingsSection)userSetting.Sections["Obrotro.MeldaRixSync.Monitor.Properties.Settings"]);
                    foreach (SettingElement setting in monitorSetting.Settings)
                    {
                        // InnerXml is the text inside the value element, for example True or 42,
                        // ready for the parsing in GetValue. A name that is already present makes
                        // Add throw; the empty catch then ends the loop and keeps the entries
                        // added so far.
                        _keyValues.Add(setting.Name, setting.Value.ValueXml.InnerXml);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
