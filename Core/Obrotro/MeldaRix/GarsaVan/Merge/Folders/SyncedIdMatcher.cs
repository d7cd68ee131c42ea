/*
 * Pairs per-side local and remote folder records whose history entries carry the same SyncedId,
 * compared as plain integers. CanMatch admits a record only when it has a history entry with a
 * SyncedId. These are exactly the two values KeySelector reads with .Value, which throws when a
 * value is absent.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders
{
		using System.Collections.Generic;
		using Base;
		using Local;
		using Remote;

		/*
     * Matches Local.Folder <==> Remote.Folder by matching their
     * equivalent Local and Remote SyncedIds in the respective histories
     */
		class SyncedIdMatcher : HashMatcher<Local.Merged, Remote.Merged, int>
    {

        protected override IEqualityComparer<int> comparer
        {
            get { return EqualityComparer<int>.Default; }
        }

        protected override bool CanMatch(Remote.Merged remote)
        {
            return remote.Previous?.SyncedId != null;
        }

        protected override bool CanMatch(Local.Merged local)
        {
            return local.Previous?.SyncedId != null;
        }

        protected override int KeySelector(Remote.Merged remote)
        {
            var previous = remote.Previous.Value;
            return previous.SyncedId.Value;
        }

        protected override int KeySelector(Local.Merged local)
        {
            var previous = local.Previous.Value;
            return previous.SyncedId.Value;
        }
    }
}
