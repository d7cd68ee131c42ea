namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote
{
		using System.Collections.Generic;
		using Adapters;
		using Merge.Base;
		using System;
		using Utils;

		/*
     * Merges sync history folders w/ current folders to produce a series
     * of folder changes on the Remote (MeldaRix API) side
     */
		class Merger
    {
        /// <summary>
        /// ItemID is tried before the name.
        /// </summary>
        readonly IMatcher<Folder, History> _matcher;
        public Merger()
        {
            // Matchers run in list order, so a name match is only considered for items the ItemID
            // matcher left unpaired.
            _matcher = new MatcherList<Folder, History>
						{
								new ItemIDMatcher(MeldaRixIDComparer.Comparer),
								new NameMatcher(MeldaRixNameComparer.Comparer)
						};
        }

        /*
         * Reconcile remote folder list with sync history list
         */
        public List<Merged> Merge(IList<Folder> folders, IList<History> histories)
        {
            try
            {
                // Matches current remote folders to history and wraps each pair or leftover in a
                // Merged.
                return _matcher.Match(folders, histories)
                    .ToMerged(Merged.Matched, Merged.Unmatched, Merged.Unmatched);
            }
						catch (Exception e) when (e is DuplicateKeysException<History>)
						{
								// Duplicate history keys are reported by name so those entries can
								// be removed from the history.
								DuplicateKeysException<History> ex = (DuplicateKeysException<History>)e;
								var duplicateFolderNames = new System.Collections.Specialized.StringCollection();
								foreach (var dk in ex.DuplicateKeyList)
								{
										duplicateFolderNames.Add(dk.Name);
								}
								throw new RemoveItemsFromPrimeException(e.Message, duplicateFolderNames);
						}
				}
    }
}
