/*
 * Pairs local and remote merged entries whose history records carry the same synced id, using
 * HashMatcher's key lookup with plain integer equality.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Files
{
    using System.Collections.Generic;
    using Base;

    /*
     * Matches Local.File <==> Remote.File by matching their
     * equivalent Local and Remote SyncedIds in the respective histories
     */
    class SyncedIdMatcher : HashMatcher<Local.Merged, Remote.Merged, int>
    {
        protected override IEqualityComparer<int> comparer => EqualityComparer<int>.Default;

        /// <summary>
        /// Entries lacking history or a synced id stay unmatched, so the Value reads in KeySelector
        /// never see null.
        /// </summary>
        protected override bool CanMatch(Local.Merged local) => local.Previous?.SyncedId != null;
        protected override bool CanMatch(Remote.Merged remote) => remote.Previous?.SyncedId != null;
        protected override int KeySelector(Local.Merged local) => local.Previous.Value.SyncedId.Value;
        protected override int KeySelector(Remote.Merged remote) => remote.Previous.Value.SyncedId.Value;
    }
}
