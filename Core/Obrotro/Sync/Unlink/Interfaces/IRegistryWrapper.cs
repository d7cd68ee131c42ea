/*
 * Reads and writes values below the root RegistryKey held in the settable Section, each call
 * naming a subkey path and a value name; RemoveKey instead takes a parent path and a child key
 * name.
 */
using Microsoft.Win32;

namespace Obrotro.Sync.Unlink.Interfaces
{
    internal interface IRegistryWrapper
    {
        RegistryKey Section { get; set; }

        string GetString(string path, string keyName);

        int GetInt(string path, string keyName);

        bool GetBool(string path, string keyName);

        bool SetString(string path, string keyName, string value);

        void Remove(string path, string keyName);

        void RemoveKey(string parentPath, string keyName);
    }
}
