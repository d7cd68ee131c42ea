/*
 * Performs a full outer join of two sequences on extracted keys, and converts in both directions
 * between Overlay values and the SyncEngine's SfFileState values. The join builds a lookup for
 * each side, then yields one result for each distinct key seen on either side.
 */
using Obrotro.MeldaRix.GarsaVan.Overlays;
using JalvaRa.SyncEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal static class Extensions
    {
        /// <summary>
        /// Each key yields exactly one result, built from the first element on each side. Later
        /// elements sharing a key are dropped, and a side without the key passes default (null for
        /// reference types). Example: first keys {1,2} and second keys {2,3} give (a1,default),
        /// (a2,b2), (default,b3).
        /// </summary>
        public static IEnumerable<Result> FullOuterJoin<A, B, Key, Result>(
            this IEnumerable<A> first, 
            IEnumerable<B> second,
            Func<A, Key> keyA, 
            Func<B, Key> keyB, 
            Func<A, B, Result> toResult, 
            IEqualityComparer<Key> comparer)
        {
            var firstLookup = first.ToLookup(keyA, comparer);
            var secondLookup = second.ToLookup(keyB, comparer);

            // Union keeps first-seen order, so keys from the first sequence come before keys found
            // only in the second.
            var keys = firstLookup.Select(k => k.Key).Union(secondLookup.Select(k => k.Key), comparer);

            // The lookups are built eagerly here, but the results are produced lazily each time
            // the returned sequence is enumerated.
            return keys.Select(key => toResult(firstLookup[key].FirstOrDefault(), secondLookup[key].FirstOrDefault()));
        }
        public static IEnumerable<Result> FullOuterJoin<A, B, Key, Result>(
            this IEnumerable<A> first,
            IEnumerable<B> second,
            Func<A, Key> keyA,
            Func<B, Key> keyB,
            Func<A, B, Result> toResult)
        {
            return FullOuterJoin(first, second, keyA, keyB, toResult, EqualityComparer<Key>.Default);
        }
        /// <summary>
        /// Maps the six Overlay values one to one; any other value throws ArgumentException.
        /// </summary>
        public static SfFileState ToFileState(this Overlay overlay)
        {
            switch (overlay)
            {
                case Overlay.AccessDenied:
                    return SfFileState.AccessDenied;
                case Overlay.CheckedOut:
                    return SfFileState.CheckedOut;
                case Overlay.Error:
                    return SfFileState.Error;
                case Overlay.Excluded:
                    return SfFileState.Excluded;
                case Overlay.InProgress:
                    return SfFileState.InProgress;
                case Overlay.Synced:
                    return SfFileState.Synced;
                default:
                    throw new ArgumentException("overlay");
            }
        }
        /// <summary>
        /// Several states fold into one overlay (Locked to CheckedOut, NetworkError to Error,
        /// Pending to InProgress), so converting back with ToFileState does not restore those
        /// states.
        /// </summary>
        public static Overlay ToOverlay(this SfFileState state)
        {
            switch(state)
            {
                case SfFileState.AccessDenied:
                    return Overlay.AccessDenied;
                case SfFileState.CheckedOut:
                case SfFileState.Locked:
                    return Overlay.CheckedOut;
                case SfFileState.Error:
                case SfFileState.NetworkError:
                    return Overlay.Error;
                case SfFileState.Excluded:
                    return Overlay.Excluded;
                case SfFileState.InProgress:
                case SfFileState.Pending:
                    return Overlay.InProgress;
                case SfFileState.Synced:
                    return Overlay.Synced;
                default:
                    throw new ArgumentException("state");
            }
        }
    }
}
