namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders
{
		using System;
		using System.Collections.Generic;

		using Adapters;
		using Base;
		using Local;
		using Remote;
		using Utils;

		/*
     * Matches Local.Merged <==> Remote.Merged just by the hash of their
     * names. This is a last-ditch example of matching if the two items
     * are new, cannot be matched using SyncedIds or ItemIDs, and have a 
     * matching name.
     */
		class NameMatcher : HashMatcher<Local.Merged, Remote.Merged, String>
    {
        /// <summary>
        /// Supplies both the comparer and the normalization, so keys and equality follow the same
        /// rules.
        /// </summary>
        private IFileSystemPathSettings fsSettings;

        protected override IEqualityComparer<string> comparer { get; }

        public NameMatcher(IFileSystemPathSettings fsSettings)
        {
            this.fsSettings = fsSettings;
            this.comparer = fsSettings.Comparer;
        }

        /// <summary>
        /// The history name comes first, so a folder renamed since the last sync is still keyed by
        /// its old name.
        /// </summary>
        string Name(Local.Merged local)
        {
            return local.Previous?.Name ?? local.Current?.Name;
        }

        string Name(Remote.Merged remote)
        {
            return remote.Previous?.Name ?? remote.Current?.Name;
        }

        /// <summary>
        /// Both sides are normalized the same way before hashing, so they can produce equal keys.
        /// </summary>
        protected override string KeySelector(Local.Merged local)
        {
            return fsSettings.Normalize(Name(local));
        }

        /// <summary>
        /// Items with no name on either the current or the previous side are never matched by name.
        /// </summary>
        protected override bool CanMatch(Local.Merged local)
        {
            return !string.IsNullOrEmpty(Name(local));
        }

        protected override string KeySelector(Remote.Merged remote)
        {
            return fsSettings.Normalize(Name(remote));
        }

        protected override bool CanMatch(Remote.Merged remote)
        {
            return !string.IsNullOrEmpty(Name(remote));
        }
    }
}
