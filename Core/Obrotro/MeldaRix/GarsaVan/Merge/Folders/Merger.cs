/*
 * Builds the combined folder change list for both sync ends in two steps. First each side's
 * current folders are paired with that side's history records. Then the per-side records are
 * paired across the ends, with pairing by history SyncedId listed before pairing by name. Each
 * pair or leftover becomes a Folders.Merged. Duplicate-key errors about either side's history
 * records are converted to RemoveItemsFromPrimeException.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders
{
    using System;
    using System.Collections.Generic;

    using Obrotro.MeldaRix.GarsaVan.Merge.Adapters;
    using Obrotro.MeldaRix.GarsaVan.Merge.Base;
    using Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local;
    using Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote;

    using Obrotro.MeldaRix.GarsaVan.Utils;

    /*
     * Merges sync history folders w/ current folders to produce a series 
     * of folder changes on either the Local or Remote sides of sync.
     */
    class Merger {
        private readonly IMatcher<Local.Merged, Remote.Merged> _matcher;
        private readonly Local.Merger _localMerger;
        private readonly Remote.Merger _remoteMerger;
        public Merger(IFileSystemPathSettings fsSettings, ILocalGetter localGetter, IHistoryGetter historyGetter)
        {
            _matcher = new MatcherList<Local.Merged, Remote.Merged> {
								new SyncedIdMatcher(),
								new NameMatcher(fsSettings)
						};
            _localMerger = new Local.Merger(fsSettings, localGetter, historyGetter);
            _remoteMerger = new Remote.Merger();
        }

        public List<Merged> Merge(
					IList<Local.Folder> localFolders, 
					IList<Local.History> localHistories, 
					IList<Remote.Folder> remoteFolders, 
					IList<Remote.History> remoteHistories
			) {
						try
						{
								// The per-side merges must run first because the cross-side
								// matchers read the Previous and Current fields that these merges
								// fill in.
								var localMerged = _localMerger.Merge(localFolders, localHistories);
								var remoteMerged = _remoteMerger.Merge(remoteFolders, remoteHistories);

								return _matcher.Match(localMerged, remoteMerged)
										.ToMerged(Merged.Matched, Merged.Unmatched, Merged.Unmatched);
						}
						catch(Exception e) when (e is DuplicateKeysException<Local.History>)
						{
								// Both handlers gather the Name of each reported duplicate history
								// entry into the new exception. There is one handler per history
								// type because the exception type is generic over it.
								DuplicateKeysException<Local.History> ex = (DuplicateKeysException<Local.History>)e;
								var duplicateFolderNames = new System.Collections.Specialized.StringCollection();
								foreach (var dk in ex.DuplicateKeyList)
								{
										duplicateFolderNames.Add(dk.Name);
								}
								throw new RemoveItemsFromPrimeException(e.Message, duplicateFolderNames);
						}
						catch (Exception e) when (e is DuplicateKeysException<Remote.History>)
						{
								DuplicateKeysException<Remote.History> ex = (DuplicateKeysException<Remote.History>)e;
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
