namespace Obrotro.MeldaRix.GarsaVan.Merge.Files.Remote
{
    using System.Collections.Generic;
    using Adapters;
    using Base;
    using Utils;

    /*
     * Merges sync history files w/ current files to produce a series
     * of file changes on the Remote (MeldaRix API) side
     */
    class Merger
    {
        /// <summary>
        /// ItemID is tried before the name, so a file renamed in the cloud keeps its history.
        /// </summary>
        private readonly IMatcher<File, History> _matcher = new MatcherList<File, History>
        {
            new ItemIDMatcher(MeldaRixIDComparer.Comparer),
            new NameMatcher(MeldaRixNameComparer.Comparer)
        };

        public List<Merged> Merge(IList<File> files, IList<History> histories)
        {
            try
            {
                return _matcher.Match(files, histories)
                    .ToMerged(Merged.Matched, Merged.Unmatched, Merged.Unmatched);
            }
            catch (DuplicateKeysException<History> ex)
            {
                var duplicateFileNames = new System.Collections.Specialized.StringCollection();
                foreach (var dk in ex.DuplicateKeyList)
                {
                    duplicateFileNames.Add(dk.Name);
                }
                throw new RemoveItemsFromPrimeException(ex.Message, duplicateFileNames);
            }
        }
    }

    class ItemIDMatcher : HashMatcher<File, History, string>
    {
        protected override IEqualityComparer<string> comparer { get; }

        public ItemIDMatcher(IEqualityComparer<string> idComparer)
        {
            comparer = idComparer;
        }

        protected override bool CanMatch(File f) => !string.IsNullOrEmpty(f.ItemID);
        protected override bool CanMatch(History f) => !string.IsNullOrEmpty(f.ItemID);
        protected override string KeySelector(File f) => f.ItemID;
        protected override string KeySelector(History f) => f.ItemID;
    }

    class NameMatcher : HashMatcher<File, History, string>
    {
        protected override IEqualityComparer<string> comparer { get; }

        public NameMatcher(IEqualityComparer<string> nameComparer)
        {
            comparer = nameComparer;
        }

        protected override bool CanMatch(File f) => !string.IsNullOrEmpty(f.Name);
        protected override bool CanMatch(History f) => !string.IsNullOrEmpty(f.Name);
        protected override string KeySelector(File f) => f.Name;
        protected override string KeySelector(History f) => f.Name;
    }
}
