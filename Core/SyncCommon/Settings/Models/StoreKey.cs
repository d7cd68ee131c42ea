/*
 * Typed setting names. The generic parameter fixes the value type a store converts to, and the
 * subclass, cached or persisted, tells SyncKeyValueStore whether to go through its cache.
 */
namespace SyncCommon.Settings.Models
{
    public abstract class StoreKey
    {
        public string Name { get; protected set; }
    }

    public abstract class StoreKey<T> : StoreKey
    {
        protected StoreKey(string name)
        {
            Name = name;
        }
    }

    internal class CachedKey<T> : StoreKey<T>
    {
        public CachedKey(string name) : base(name)
        {
        }
    }

    internal class PersistKey<T> : StoreKey<T>
    {
        public PersistKey(string name) : base(name)
        {
        }
    }
}
