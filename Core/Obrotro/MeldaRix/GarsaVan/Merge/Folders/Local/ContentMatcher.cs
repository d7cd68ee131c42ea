/*
 * Decides whether a local folder and a folder history record are the same folder. The two must
 * first have equal creation times. Then the child files of both, fetched through the injected
 * getters, are paired by file name. The pair counts as a match when enough children line up.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local
{
		using System;
		using Adapters;
		using Base;
		using Files.Local;
		using Utils;

		class ContentMatcher : LoopMatcher<Local.Folder, History>
    {
        private readonly IFileSystemPathSettings _fsSettings;

        private readonly ILocalGetter _localGetter;

        private readonly IHistoryGetter _historyGetter;

        public ContentMatcher(IFileSystemPathSettings fsSettings, ILocalGetter localGetter, IHistoryGetter historyGetter)
        {
            _fsSettings = fsSettings;
            _localGetter = localGetter;
            _historyGetter = historyGetter;
        }

				// IsCreatedTimeMatchAndMorethanHalfFilesMatch
				protected override bool IsMatch(Local.Folder folder, History history)
        {
            // The creation-time test runs first, so child files are only fetched for pairs that
            // can still match.
            if (!MaybeMatch(folder, history))
            {
                return false;
            }

            return ChildFilesMatch(folder, history);
        }

        private bool MaybeMatch(Local.Folder folder, History history)
        {
            return folder.Created == history.Created;
        }

				// FilesMatch
				private bool ChildFilesMatch(Local.Folder folder, History history)
        {
            try {
                // Get the Current physical files, History-tracked files
                var localFiles = _localGetter.GetChildFiles(folder);
                var histories = _historyGetter.GetChildFiles(history);

                // Match the files names within the respective Folders and Histories ... i.e. do the folders have the same content?
                var fileNameMatcher = new Files.Local.NameMatcher(_fsSettings);
                var result = fileNameMatcher.Match(localFiles, histories);

                // If equiv folders have at least half the files matching ... consider them matching
                var threshold = (localFiles.Count / 2);
                return result.Matched.Count >= threshold;
					}
					catch (Exception e) when (e is DuplicateKeysException<Files.Local.History>)
					{
							// Duplicate names among the child file histories are rethrown as
							// RemoveItemsFromPrimeException, carrying the Name of each duplicate
							// entry.
							DuplicateKeysException<Files.Local.History> ex = (DuplicateKeysException<Files.Local.History>)e;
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
