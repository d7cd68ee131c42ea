/*
 * Pairs remote folders with history records by their remote item ID, compared as-is with the
 * injected comparer. Entries whose ID is null or empty are ruled out by CanMatch.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote
{
		using System.Collections.Generic;
		using Merge.Base;

		class ItemIDMatcher : HashMatcher<Folder, History, string>
    {
        protected override IEqualityComparer<string> comparer { get; }

        protected override string KeySelector(History f)
        {
            return f.ItemID;
        }

        protected override bool CanMatch(Folder f)
        {
            return !string.IsNullOrEmpty(f.ItemID);
        }

        protected override string KeySelector(Folder f)
        {
            return f.ItemID;
        }

        protected override bool CanMatch(History f)
        {
            return !string.IsNullOrEmpty(f.ItemID);
        }

        public ItemIDMatcher(IEqualityComparer<string> idComparer)
        {
            this.comparer = idComparer;
        }
    }
}
