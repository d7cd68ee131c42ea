using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Base
{
    /// <summary>
    /// The pairs a matcher found, and what was left on each side.
    /// </summary>
    class MatchResult<T1, T2>
    {
        public List<Tuple<T1, T2>> Matched = new List<Tuple<T1, T2>>();
        public List<T1> Unmatched1 = new List<T1>();
        public List<T2> Unmatched2 = new List<T2>();

        /// <summary>
        /// One result per pair, then one per leftover of the first list, then of the second.
        /// </summary>
        public List<R> ToMerged<R>(Func<T1, T2, R> matched, Func<T1, R> unmatched1, Func<T2, R> unmatched2)
        {
            return Matched.Select(m => matched(m.Item1, m.Item2))
                .Concat(Unmatched1.Select(unmatched1))
                .Concat(Unmatched2.Select(unmatched2))
                .ToList();
        }
    }

    /// <summary>
    /// Thrown when one key stands for more than one item of a list that must hold each key once.
    /// </summary>
    class DuplicateKeysException<T> : Exception
    {
        public List<T> DuplicateKeyList { get; }

        public DuplicateKeysException(List<T> duplicateKeyList)
            : base($"{duplicateKeyList.Count} items share a key: {string.Join(", ", duplicateKeyList)}")
        {
            DuplicateKeyList = duplicateKeyList;
        }
    }
}
