/*
 * Wraps a standard collection so that every add, remove, clear or overwrite also records the
 * touched element in a pending set. Checkpoint splits that set by whether each element is still in
 * the wrapped collection: present ones are reported as added, absent ones as removed, and the set
 * is emptied. DeltaDictionary stores key/value pairs and compares pending pairs by key only, so
 * each key appears once, carrying its latest value. DeltaLinkedList tracks the values of a linked
 * list. Mutations and Checkpoint lock the pending set, while reads and enumeration go straight to
 * the wrapped collection without locking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRa.SyncEngine.DeltaCollections
{
    #region DeltaCollection
    /// <summary>
    /// TCollection needs a parameterless constructor so the base can create it; derived types may
    /// replace it afterwards.
    /// </summary>
    public abstract class DeltaCollection<TCollection, T> : ICollection<T> where TCollection : ICollection<T>, new()
    {
        protected TCollection innerCollection;
        /// <summary>
        /// Elements touched since the last Checkpoint. The set records no operation type, so an
        /// element added and then removed before Checkpoint is reported only as removed, and one
        /// removed and then re-added only as added.
        /// </summary>
        protected HashSet<T> dirtyElements;

        public DeltaCollection(IEqualityComparer<T> iEqualityComparer)
        {
            innerCollection = new TCollection();
            dirtyElements = new HashSet<T>(iEqualityComparer);
        }

        public DeltaCollection()
        {
            innerCollection = new TCollection();
            dirtyElements = new HashSet<T>();
        }

        /// <summary>
        /// A pending element is reported as added when Contains finds it, and as removed otherwise.
        /// For a dictionary, Contains matches both key and value.
        /// </summary>
        protected void Checkpoint(out IEnumerable<T> addedElements, out IEnumerable<T> removedElements)
        {
            var add = new List<T>();
            var remove = new List<T>();
            lock (dirtyElements)
            {
                foreach (var item in dirtyElements)
                {
                    if (innerCollection.Contains(item))
                    {
                        add.Add(item);
                    }
                    else
                    {
                        remove.Add(item);
                    }
                }
                // Cleared under the same lock the mutators take, so a change made during
                // Checkpoint lands either in this result or in the next one.
                dirtyElements.Clear();
            }
            addedElements = add;
            removedElements = remove;
        }

        public int Count
        {
            get { return innerCollection.Count; }
        }

        public bool IsReadOnly
        {
            get { return innerCollection.IsReadOnly; }
        }

        public void Add(T item)
        {
            lock (dirtyElements)
            {
                innerCollection.Add(item);
                dirtyElements.Add(item);
            }
        }

        public void Clear()
        {
            lock (dirtyElements)
            {
                // Copied before clearing so the removed elements can still be marked; Checkpoint
                // then reports them as removed unless they are added again.
                var copy = new List<T>(innerCollection);
                innerCollection.Clear();
                // UnionWith keeps an existing equal pending element rather than replacing it.
                dirtyElements.UnionWith(copy);
            }
        }

        public bool Contains(T item)
        {
            // Reads take no lock, so callers that mutate from other threads must lock around reads
            // themselves, as CICO does.
            return innerCollection.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            innerCollection.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return innerCollection.GetEnumerator();
        }

        public bool Remove(T item)
        {
            lock (dirtyElements)
            {
                var result = innerCollection.Remove(item);
                // Only an actual removal is marked; removing a missing element leaves the pending
                // set unchanged.
                if (result)
                {
                    dirtyElements.Add(item);
                }
                return result;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return innerCollection.GetEnumerator();
        }
    }
    #endregion DeltaCollection

    #region DeltaDictionary
    public class DeltaDictionary<TKey, TValue> : DeltaCollection<Dictionary<TKey, TValue>, KeyValuePair<TKey, TValue>>, IDictionary<TKey, TValue>
    {
        /// <summary>
        /// A null key comparer falls back to the default comparer inside KeyValuePairComparer, and
        /// the wrapped dictionary also uses default key equality.
        /// </summary>
        public DeltaDictionary() : base(new KeyValuePairComparer<TKey, TValue>(null)) { }

        public DeltaDictionary(IEqualityComparer<TKey> iEqualityComparer)
            : base(new KeyValuePairComparer<TKey, TValue>(iEqualityComparer))
        {
            // Replaces the dictionary the base created so that lookups use the same key comparer
            // as the pending set. For example, OrdinalIgnoreCase makes "A" and "a" one key in
            // both.
            innerCollection = new Dictionary<TKey, TValue>(iEqualityComparer);
        }

        /// <summary>
        /// Hides the protected base method and converts both lists to dictionaries. Keys cannot
        /// collide, because pending pairs are unique by key.
        /// </summary>
        public new void Checkpoint(out Dictionary<TKey, TValue> addedElements, out Dictionary<TKey, TValue> removedElements)
        {
            IEnumerable<KeyValuePair<TKey, TValue>> addKvp, removeKvp;
            base.Checkpoint(out addKvp, out removeKvp);
            addedElements = addKvp.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            removedElements = removeKvp.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        public TValue this[TKey key]
        {
            get
            {
                return innerCollection[key];
            }
            set
            {
                lock (dirtyElements)
                {
                    innerCollection[key] = value;
                    // Re-reads the stored value, then removes and re-adds the pair, because
                    // HashSet.Add keeps an older pair with an equal key. Without this, setting "a"
                    // to 1 and then 2 would leave ("a", 1) pending; Contains would then fail
                    // against ("a", 2), and Checkpoint would report the key as removed.
                    var pair = new KeyValuePair<TKey, TValue>(key, innerCollection[key]);
                    dirtyElements.Remove(pair);
                    dirtyElements.Add(pair);
                }
            }
        }

        public ICollection<TKey> Keys
        {
            get { return innerCollection.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return innerCollection.Values; }
        }

        public void Add(TKey key, TValue value)
        {
            // Goes through the base Add so the pair is marked. Dictionary.Add throws on a
            // duplicate key before anything is marked.
            base.Add(new KeyValuePair<TKey, TValue>(key, value));
        }

        public bool ContainsKey(TKey key)
        {
            return innerCollection.ContainsKey(key);
        }

        public bool Remove(TKey key)
        {
            // Builds the pair from the stored value, because the dictionary removes a pair only
            // when both key and value match. The key must exist, or the indexer throws
            // KeyNotFoundException.
            return base.Remove(new KeyValuePair<TKey, TValue>(key, innerCollection[key]));
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return innerCollection.TryGetValue(key, out value);
        }
    }
    /// <summary>
    /// Compares pairs by key alone and ignores values, which is what lets the pending set hold one
    /// entry per key.
    /// </summary>
    internal class KeyValuePairComparer<TKey, TValue> : IEqualityComparer<KeyValuePair<TKey, TValue>>
    {
        private readonly IEqualityComparer<TKey> _keyComparer;

        public KeyValuePairComparer(IEqualityComparer<TKey> keyComparer)
        {
            _keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
        }

        public bool Equals(KeyValuePair<TKey, TValue> x, KeyValuePair<TKey, TValue> y)
        {
            return _keyComparer.Equals(x.Key, y.Key);
        }

        public int GetHashCode(KeyValuePair<TKey, TValue> obj)
        {
            unchecked // explicitly use overflow
            {
                // The constant 391 only offsets the key hash; unchecked lets the addition wrap on
                // overflow instead of throwing in checked builds.
                return 17 * 23 + _keyComparer.GetHashCode(obj.Key);
            }
        }
    }
    #endregion DeltaDictionary

    #region DeltaLinkedList
    /// <summary>
    /// Adds marking to the linked-list insert and remove operations. Pending values use the default
    /// equality of T, so two nodes with equal values share one pending entry.
    /// </summary>
    class DeltaLinkedList<T> : DeltaCollection<LinkedList<T>, T>
    {
        public LinkedListNode<T> First { get { return innerCollection.First; } }
        public LinkedListNode<T> Last { get { return innerCollection.Last; } }

        public new void Checkpoint(out IEnumerable<T> addedElements, out IEnumerable<T> removedElements)
        {
            base.Checkpoint(out addedElements, out removedElements);
        }

        public LinkedListNode<T> AddAfter(LinkedListNode<T> node, T value)
        {
            lock (dirtyElements)
            {
                var result = innerCollection.AddAfter(node, value);
                // The value, not the node, is marked, which matches how Checkpoint tests
                // membership with Contains.
                dirtyElements.Add(value);
                return result;
            }
        }

        public void AddAfter(LinkedListNode<T> node, LinkedListNode<T> newNode)
        {
            lock (dirtyElements)
            {
                innerCollection.AddAfter(node, newNode);
                dirtyElements.Add(newNode.Value);
            }
        }

        public LinkedListNode<T> AddBefore(LinkedListNode<T> node, T value)
        {
            lock (dirtyElements)
            {
                var result = innerCollection.AddBefore(node, value);
                dirtyElements.Add(value);
                return result;
            }
        }

        public void AddBefore(LinkedListNode<T> node, LinkedListNode<T> newNode)
        {
            lock (dirtyElements)
            {
                innerCollection.AddBefore(node, newNode);
                dirtyElements.Add(newNode.Value);
            }
        }

        public LinkedListNode<T> AddFirst(T value)
        {
            lock (dirtyElements)
            {
                var result = innerCollection.AddFirst(value);
                dirtyElements.Add(value);
                return result;
            }
        }

        public void AddFirst(LinkedListNode<T> node)
        {
            lock (dirtyElements)
            {
                innerCollection.AddFirst(node);
                dirtyElements.Add(node.Value);
            }
        }

        public LinkedListNode<T> AddLast(T value)
        {
            lock (dirtyElements)
            {
                var result = innerCollection.AddLast(value);
                dirtyElements.Add(value);
                return result;
            }
        }

        public void AddLast(LinkedListNode<T> node)
        {
            lock (dirtyElements)
            {
                innerCollection.AddLast(node);
                dirtyElements.Add(node.Value);
            }
        }

        public void Remove(LinkedListNode<T> node)
        {
            lock (dirtyElements)
            {
                innerCollection.Remove(node);
                // Marked after removal. LinkedList.Remove throws InvalidOperationException for a
                // node that belongs to another list, so nothing is marked in that case.
                dirtyElements.Add(node.Value);
            }
        }

        public void RemoveFirst()
        {
            lock (dirtyElements)
            {
                // On an empty list First is null, and RemoveFirst throws InvalidOperationException
                // before the null node is read.
                var first = innerCollection.First;
                innerCollection.RemoveFirst();
                dirtyElements.Add(first.Value);
            }
        }

        public void RemoveLast()
        {
            lock (dirtyElements)
            {
                var last = innerCollection.Last;
                innerCollection.RemoveLast();
                dirtyElements.Add(last.Value);
            }
        }
    }
    #endregion
}
