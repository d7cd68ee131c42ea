namespace Obrotro.MeldaRix.GarsaVan.Merge.Files
{
		using System.Collections.Generic;
		using Adapters;
		using Base;

		/*
     * Merges file history with currently crawled files to produce a collection of
     * changes that need to be made on each of the Local and Remote sync ends.
     */
		class Merger {
        /// <summary>
        /// The SyncedId matcher is tried before the name matcher, so a name match only applies to
        /// entries without a matching synced id.
        /// </summary>
        IMatcher<Local.Merged, Remote.Merged> matcher;
        Local.Merger localMerger;
        Remote.Merger remoteMerger;

        public Merger(IFileSystemPathSettings fsSettings, IFileContentHasher contentHasher)
        {
            matcher = new MatcherList<Local.Merged, Remote.Merged>
            {
                new SyncedIdMatcher(),
                new NameMatcher(fsSettings)
            };

            // The content hasher is passed only to the local merger.
            localMerger = new Local.Merger(fsSettings, contentHasher);
            remoteMerger = new Remote.Merger();
        }

        public List<Merged> Merge(
            IList<Local.File> localFiles,
            IList<Local.History> localHistories,
            IList<Remote.File> remoteFiles,
            IList<Remote.History> remoteHistories
            )
        {
						// Each side is merged with its own history before the cross-side match.
						// Unlike the folder merger, duplicate keys are not caught or converted
						// here.
						var localMerged = localMerger.Merge(localFiles, localHistories);
						var remoteMerged = remoteMerger.Merge(remoteFiles, remoteHistories);

						return matcher.Match(localMerged, remoteMerged)
								.ToMerged(Merged.Matched, Merged.Unmatched, Merged.Unmatched);
				}
    }
}
