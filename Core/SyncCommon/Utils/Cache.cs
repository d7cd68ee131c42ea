using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace SyncCommon.Utils
{
    /// <summary>
    /// Values loaded per key through the loader. A value older than maxAge, or none, is loaded and
    /// waited for; a value older than refreshAfter is returned and reloaded in the background. A
    /// failed load is not kept.
    /// </summary>
    public class Cache<TKey, TValue>
    {
        private class Entry
        {
            public Task<TValue> Value;
            public DateTime LoadedUtc;
            public Task<TValue> Reload;
        }

        private readonly Func<TKey, Task<TValue>> _loader;
        private readonly ConcurrentDictionary<TKey, Entry> _entries = new ConcurrentDictionary<TKey, Entry>();

        public Cache(Func<TKey, Task<TValue>> loader)
        {
            _loader = loader;
        }

        public Task<TValue> Get(TKey key, TimeSpan maxAge, TimeSpan refreshAfter)
        {
            Entry entry;
            if (!_entries.TryGetValue(key, out entry) || DateTime.UtcNow - entry.LoadedUtc > maxAge)
            {
                return Load(key);
            }
            lock (entry)
            {
                if (DateTime.UtcNow - entry.LoadedUtc > refreshAfter && entry.Reload == null)
                {
                    entry.Reload = Load(key);
                }
            }
            return entry.Value;
        }

        private Task<TValue> Load(TKey key)
        {
            return _loader(key).ContinueWith(task =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    _entries[key] = new Entry { Value = task, LoadedUtc = DateTime.UtcNow };
                }
                else
                {
                    Entry entry;
                    if (_entries.TryGetValue(key, out entry))
                    {
                        lock (entry) { entry.Reload = null; }
                    }
                }
                return task;
            }, TaskScheduler.Default).Unwrap();
        }
    }
}
