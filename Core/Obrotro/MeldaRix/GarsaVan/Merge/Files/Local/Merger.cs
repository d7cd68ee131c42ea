namespace Obrotro.MeldaRix.GarsaVan.Merge.Files.Local
{
    using System;
    using System.Collections.Generic;
    using Adapters;
    using Base;
    using Utils;

    /*
     * Merges sync history files w/ current files to produce a series
     * of file changes on the Local side
     */
    class Merger
    {
        /// <summary>
        /// Names are tried first; the content match only sees files and history entries still
        /// unpaired, so a file renamed on disk keeps its history.
        /// </summary>
        private readonly IMatcher<File, History> _matcher;

        public Merger(IFileSystemPathSettings fsSettings, IFileContentHasher contentHasher)
        {
            _matcher = new MatcherList<File, History>
            {
                new NameMatcher(fsSettings),
                new ContentMatcher(contentHasher)
            };
        }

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

    /// <summary>
    /// Pairs local files with their history by normalized name.
    /// </summary>
    class NameMatcher : HashMatcher<File, History, string>
    {
        private readonly IFileSystemPathSettings _settings;

        protected override IEqualityComparer<string> comparer { get; }

        public NameMatcher(IFileSystemPathSettings settings)
        {
            _settings = settings;
            comparer = settings.Comparer;
        }

        protected override bool CanMatch(File file)
        {
            return !string.IsNullOrEmpty(file.Name);
        }

        protected override bool CanMatch(History file)
        {
            return !string.IsNullOrEmpty(file.Name);
        }

        protected override string KeySelector(File file)
        {
            return _settings.Normalize(file.Name);
        }

        protected override string KeySelector(History file)
        {
            return _settings.Normalize(file.Name);
        }
    }

    /// <summary>
    /// Pairs a local file with a history entry of the same size and content hash.
    /// </summary>
    class ContentMatcher : LoopMatcher<File, History>
    {
        private readonly IFileContentHasher _contentHasher;

        public ContentMatcher(IFileContentHasher contentHasher)
        {
            _contentHasher = contentHasher;
        }

        protected override bool IsMatch(File file, History history)
        {
            // The size is compared first, so only likely candidates are hashed.
            return file.Size == history.PrimeFile.FileSizeBytes
                && !string.IsNullOrEmpty(history.PrimeFile.Hash)
                && string.Equals(_contentHasher.Hash(file), history.PrimeFile.Hash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
