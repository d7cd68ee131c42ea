/*
 * Shared type dispatch for typed stores. Subclasses register one getter and one setter delegate
 * per value type in GetFunctions and SetFunctions, as MacPersistKeyValueStore does in its
 * constructor. Get and Set then look up the delegate by the requested type. A type with no
 * registered delegate raises TypeAccessException, for example Get(typeof(double), name) when only
 * bool, int, long and string are registered.
 */
using System;
using System.Collections.Generic;
using SyncCommon.Settings.Interfaces;
using SyncCommon.Settings.Models;

namespace SyncCommon.Settings.PersistStorage
{
    internal abstract class PersistKeyValueStoreBase
    {
        protected readonly Dictionary<Type, Action<string, object>> SetFunctions = new Dictionary<Type, Action<string, object>>();
        protected readonly Dictionary<Type, Func<string, object>> GetFunctions = new Dictionary<Type, Func<string, object>>();

        protected object Get(Type type, string keyName)
        {
            if(!GetFunctions.ContainsKey(type))
                throw new TypeAccessException($"Type {type} is not supported for getting");

            return GetFunctions[type](keyName);
        }

        protected void Set(Type type, string keyName, object value)
        {
            if (!SetFunctions.ContainsKey(type))
                throw new TypeAccessException($"Type {type} is not supported for setting");

            SetFunctions[type](keyName, value);
        }
    }
}
