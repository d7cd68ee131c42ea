/*
 * Keeps one shared registry that maps a type's namespace-qualified name to that type, filled once
 * when the singleton is built. `Create` turns a JSON payload into an instance of whichever
 * registered type the caller names. The type is looked up by its full name, and the JSON is
 * deserialized with Newtonsoft.Json. Unknown names throw instead of falling back to a default
 * type.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade;
using System;
using System.Collections.Generic;
using Obrotro.MeldaRix.GarsaVan.Events.Models;

namespace Obrotro.MeldaRix.GarsaVan.IPC
{
    class EventFactory
    {
        private readonly static object _locker = new object();

        private readonly Dictionary<string, Type> _registeredType = new Dictionary<string, Type>();

        private static EventFactory _instance = null;

        public static EventFactory Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check under
                // the lock stops two racing first callers from each building a registry.
                if (_instance == null)
                {
                    lock (_locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new EventFactory();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Register all objects.
        /// </summary>
        private EventFactory()
        {
            Register<UpdateAvailable>();
            Register<ProcArgs>();
        }
        
        /// <summary>
        /// Add event type to the registered list.
        /// </summary>
        /// <typeparam name="T">Event type.</typeparam>
        private void Register<T>()
        {
            Type type = typeof(T);
            // `Dictionary.Add` throws on a duplicate key, so registering the same type twice makes
            // the constructor, and therefore the first `Instance` access, fail.
            _registeredType.Add(type.FullName, type);
        }
        
        /// <summary>
        /// Create event from cached type and json data.
        /// </summary>
        /// <param name="typeName">Type name.</param>
        /// <param name="jsonData">Json data.</param>
        /// <returns>The event created.</returns>
        public object Create(string typeName, string jsonData)
        {
            Type type;
            // Keys are `Type.FullName`, so the caller must pass the namespace-qualified name, not
            // the short class name, and matching is case-sensitive.
            if (!_registeredType.TryGetValue(typeName, out type))
            {
                throw new Exception($"Unregistered type [{typeName}]");
            }

            // The result is typed as `object` even though it is an instance of the registered
            // type, so callers cast it themselves.
            return Newtonsoft.Json.JsonConvert.DeserializeObject(jsonData, type);
        }
    }
}
