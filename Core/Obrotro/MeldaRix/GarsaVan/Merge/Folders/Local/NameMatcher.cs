/*
 * Pairs local folders with history records by name. Names are normalized through the path settings
 * and compared with the settings' comparer, so which names count as equal is up to those settings.
 * Folders with null or empty names are ruled out by CanMatch.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local
{
		using System.Collections.Generic;
		using Adapters;
		using Base;

		class NameMatcher : HashMatcher<Folder, History, string>
    {
        private IFileSystemPathSettings settings;

        protected override IEqualityComparer<string> comparer { get; }

        public NameMatcher(IFileSystemPathSettings settings)
        {
            this.settings = settings;
            this.comparer = settings.Comparer;
        }

        protected override string KeySelector(History folder)
        {
            return settings.Normalize(folder.Name);
        }

        protected override bool CanMatch(Folder folder)
        {
            return !string.IsNullOrEmpty(folder.Name);
        }

        protected override string KeySelector(Folder folder)
        {
            return settings.Normalize(folder.Name);
        }

        protected override bool CanMatch(History folder)
        {
            return !string.IsNullOrEmpty(folder.Name);
        }
    }
}
