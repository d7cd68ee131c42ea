/*
 * Pairs the folders found on local disk with their history records. Pairing by normalized name is
 * listed first, and pairing by creation time plus child files second. The matcher's result is then
 * turned into Merged records. A duplicate-key error about history records becomes a
 * RemoveItemsFromPrimeException naming each duplicate.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local
{
		using System.Collections.Generic;
		using Adapters;
		using Base;
		using System;
		using Utils;

		/*
     * Merges sync history folders w/ current folders to produce a series
     * of folder changes on the Local side
     */
		class Merger
    {
        private readonly IMatcher<Folder, History> _matcher;
        public Merger(IFileSystemPathSettings fsSettings, ILocalGetter localGetter, IHistoryGetter historyGetter)
        {
            _matcher = new MatcherList<Folder, History>
            {
                new NameMatcher(fsSettings),
                new ContentMatcher(fsSettings, localGetter, historyGetter)
            };
        }

        /*
         * Reconcile local folder list with sync history list
         */
        public List<Merged> Merge(IList<Folder> folders, IList<History> histories)
        {
            try
            {
                return _matcher.Match(folders, histories)
                    .ToMerged(Merged.Matched, Merged.Unmatched, Merged.Unmatched);
            }
						catch (Exception e) when (e is DuplicateKeysException<History>)
						{
								// The names gathered here are the Name of each history entry that
								// the exception reports as a duplicate key.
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
