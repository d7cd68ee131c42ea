using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Base
{
    /// <summary>
    /// Runs its matchers in order; each one sees only what the ones before it left unmatched.
    /// </summary>
    class MatcherList<T1, T2> : IMatcher<T1, T2>, IEnumerable<IMatcher<T1, T2>>
    {
        private readonly List<IMatcher<T1, T2>> _matchers = new List<IMatcher<T1, T2>>();

        public void Add(IMatcher<T1, T2> matcher)
        {
            _matchers.Add(matcher);
        }

        public MatchResult<T1, T2> Match(IList<T1> list1, IList<T2> list2)
        {
            var result = new MatchResult<T1, T2> { Unmatched1 = list1.ToList(), Unmatched2 = list2.ToList() };
            foreach (var matcher in _matchers)
            {
                var step = matcher.Match(result.Unmatched1, result.Unmatched2);
                result.Matched.AddRange(step.Matched);
                result.Unmatched1 = step.Unmatched1;
                result.Unmatched2 = step.Unmatched2;
            }
            return result;
        }

        public IEnumerator<IMatcher<T1, T2>> GetEnumerator()
        {
            return _matchers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Pairs items whose keys are equal. A key that stands for more than one item of the second
    /// list throws DuplicateKeysException with those items; of first-list items sharing a key,
    /// only the first is paired.
    /// </summary>
    abstract class HashMatcher<T1, T2, K> : IMatcher<T1, T2>
    {
        protected abstract IEqualityComparer<K> comparer { get; }
        protected abstract bool CanMatch(T1 item);
        protected abstract bool CanMatch(T2 item);
        protected abstract K KeySelector(T1 item);
        protected abstract K KeySelector(T2 item);

        public MatchResult<T1, T2> Match(IList<T1> list1, IList<T2> list2)
        {
            var result = new MatchResult<T1, T2>();
            var byKey = new Dictionary<K, T2>(comparer);
            foreach (var group in list2.Where(CanMatch).GroupBy(KeySelector, comparer))
            {
                var items = group.ToList();
                if (items.Count > 1)
                {
                    throw new DuplicateKeysException<T2>(items);
                }
                byKey.Add(group.Key, items[0]);
            }
            result.Unmatched2.AddRange(list2.Where(item => !CanMatch(item)));

            foreach (var item in list1)
            {
                T2 other;
                if (CanMatch(item) && byKey.TryGetValue(KeySelector(item), out other))
                {
                    result.Matched.Add(System.Tuple.Create(item, other));
                    byKey.Remove(KeySelector(item));
                }
                else
                {
                    result.Unmatched1.Add(item);
                }
            }
            result.Unmatched2.AddRange(byKey.Values);
            return result;
        }
    }

    /// <summary>
    /// Pairs each item of the first list with the first still unpaired item of the second list
    /// that IsMatch accepts.
    /// </summary>
    abstract class LoopMatcher<T1, T2> : IMatcher<T1, T2>
    {
        protected abstract bool IsMatch(T1 item1, T2 item2);

        public MatchResult<T1, T2> Match(IList<T1> list1, IList<T2> list2)
        {
            var result = new MatchResult<T1, T2> { Unmatched2 = list2.ToList() };
            foreach (var item in list1)
            {
                var index = result.Unmatched2.FindIndex(other => IsMatch(item, other));
                if (index < 0)
                {
                    result.Unmatched1.Add(item);
                    continue;
                }
                result.Matched.Add(System.Tuple.Create(item, result.Unmatched2[index]));
                result.Unmatched2.RemoveAt(index);
            }
            return result;
        }
    }
}
