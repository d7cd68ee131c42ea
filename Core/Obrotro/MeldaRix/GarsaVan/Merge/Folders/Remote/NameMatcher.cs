/*
 * Pairs remote folders with history records by raw name, with no normalization. Whether two names
 * are equal therefore rests entirely on the comparer passed in. Null or empty names are ruled out
 * by CanMatch.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote
{
		using System.Collections.Generic;
		using Merge.Base;

		class NameMatcher : HashMatcher<Folder, History, string>
    {
        protected override IEqualityComparer<string> comparer { get; }

        public NameMatcher(IEqualityComparer<string> nameComparer)
        {
            this.comparer = nameComparer;
        }

        protected override bool CanMatch(History folder)
        {
            return !string.IsNullOrEmpty(folder.Name);
        }

        protected override bool CanMatch(Folder folder)
        {
            return !string.IsNullOrEmpty(folder.Name);
        }

        protected override string KeySelector(History folder)
        {
            return folder.Name;
        }

        protected override string KeySelector(Folder folder)
        {
            return folder.Name;
        }
    }
}
