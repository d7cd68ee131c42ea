/*
 * Keeps FunctionTrace objects for reuse, locking the set on every access. GetPooledTrace removes
 * and returns an arbitrary pooled item, or null when the pool is empty. Recycling the same
 * instance twice stores it only once, because the set ignores duplicates.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalvaRa.Diagnostics
{
    public class FunctionTracePool
    {
        private readonly HashSet<FunctionTrace> _lockedCollection = new HashSet<FunctionTrace>();

        public FunctionTrace GetPooledTrace()
        {
            lock (_lockedCollection)
            {
                if (_lockedCollection.Count > 0)
                {
                    FunctionTrace t = _lockedCollection.First();
                    _lockedCollection.Remove(t);
                    return t;
                }
                return null;
            }
        }

        public void RecycleTraceToPool(FunctionTrace trace)
        {
            lock (_lockedCollection)
            {
                _lockedCollection.Add(trace);
            }
        }

        public int GetPoolCount()
        {
            lock (_lockedCollection)
            {
                return _lockedCollection.Count;
            }
        }
    }
}
