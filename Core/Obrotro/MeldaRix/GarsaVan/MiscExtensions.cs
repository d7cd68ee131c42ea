/*
 * Adds a LINQ join helper and conversions between Overlay and SfFileState for the sync code.
 * FullOuterJoin pairs the items of two sequences by key and keeps keys found on either side.
 * ToFileState and ToOverlay translate between the two enums, but they are not inverses: ToOverlay
 * folds several states into one overlay, so a round trip can change the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.MeldaRix.GarsaVan.Overlays;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal static class MiscExtensions
    {
        /// <summary>
        /// Both inputs are grouped into lookups as soon as this is called, but the result is lazy
        /// and runs toResult again on each enumeration. Keys come in first-seen order from first,
        /// followed by keys found only in second. Only the first item per key on each side is used,
        /// and a side with no item gets default. Example: first (1,a),(1,b),(2,c) and second
        /// (2,x),(3,y) give toResult(a, default), toResult(c, x), toResult(default, y).
        /// </summary>
        public static IEnumerable<Result> FullOuterJoin<A, B, Key, Result>(
            this IEnumerable<A> first,
            IEnumerable<B> second,
            Func<A, Key> keyA,
            Func<B, Key> keyB,
            Func<A, B, Result> toResult,
            IEqualityComparer<Key> comparer)
        {
            var lookupA = first.ToLookup(keyA, comparer);
            var lookupB = second.ToLookup(keyB, comparer);
            return lookupA.Select(k => k.Key)
                          .Union(lookupB.Select(k => k.Key), comparer)
                          .Select(key => toResult(lookupA[key]
                                                     .FirstOrDefault(),
                                                  lookupB[key]
                                                     .FirstOrDefault()));
        }

        public static IEnumerable<Result> FullOuterJoin<A, B, Key, Result>(
            this IEnumerable<A> first,
            IEnumerable<B> second,
            Func<A, Key> keyA,
            Func<B, Key> keyB,
            Func<A, B, Result> toResult)
        {
            // Uses the key type's default equality comparer, so keys match by Equals and
            // GetHashCode.
            return first.FullOuterJoin(second, keyA, keyB, toResult, EqualityComparer<Key>.Default);
        }

        /// <summary>
        /// Only these six overlays have a file state, and None has none (0). Any other value throws
        /// ArgumentException.
        /// </summary>
        public static SfFileState ToFileState(this Overlay overlay)
        {
            switch (overlay)
            {
                case Overlay.AccessDenied:
                    {
                        return SfFileState.AccessDenied;
                    }

                case Overlay.CheckedOut:
                    {
                        return SfFileState.CheckedOut;
                    }

                case Overlay.Error:
                    {
                        return SfFileState.Error;
                    }

                case Overlay.Excluded:
                    {
                        return SfFileState.Excluded;
                    }

                case Overlay.InProgress:
                    {
                        return SfFileState.InProgress;
                    }

                case Overlay.Synced:
                    {
                        return SfFileState.Synced;
                    }

                case Overlay.None:
                    {
                        return 0;
                    }

                default:
                    {
                        throw new ArgumentException("overlay");
                    }
            }
        }

        /// <summary>
        /// Several states share one overlay: NetworkError and OutDuplicate show as Error, Local as
        /// InProgress, and Locked as CheckedOut. So NetworkError becomes Error here, and
        /// ToFileState then gives SfFileState.Error rather than NetworkError. Any other state
        /// throws ArgumentException.
        /// </summary>
        public static Overlay ToOverlay(this SfFileState state)
        {
            switch (state)
            {
                case SfFileState.Excluded:
                    {
                        return Overlay.Excluded;
                    }

                case SfFileState.Error:
                case SfFileState.NetworkError:
                case SfFileState.OutDuplicate:
                    {
                        return Overlay.Error;
                    }

                case SfFileState.InProgress:
                case SfFileState.Local:
                    {
                        return Overlay.InProgress;
                    }

                case SfFileState.Synced:
                    {
                        return Overlay.Synced;
                    }

                case SfFileState.CheckedOut:
                case SfFileState.Locked:
                    {
                        return Overlay.CheckedOut;
                    }

                case SfFileState.AccessDenied:
                    {
                        return Overlay.AccessDenied;
                    }

                default:
                    {
                        throw new ArgumentException("state");
                    }
            }
        }
    }
}
