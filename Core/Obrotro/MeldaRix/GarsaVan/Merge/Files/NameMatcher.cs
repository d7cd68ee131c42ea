/*
 * Pairs local and remote merged file records by name. Each record's key is its history name when
 * it has one and its current name otherwise. The key is passed through the path settings'
 * Normalize and compared with the settings' comparer. CanMatch rules out records with a null or
 * empty name.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Files
{
		using System.Collections.Generic;
		using Adapters;
		using Base;
		using Local;
		using Remote;

		class NameMatcher : HashMatcher<Local.Merged, Remote.Merged, string>
    {
        private IFileSystemPathSettings fsSettings;

        protected override IEqualityComparer<string> comparer { get; }

        public NameMatcher(IFileSystemPathSettings fsSettings)
        {
            this.fsSettings = fsSettings;
            this.comparer = fsSettings.Comparer;
        }

        /// <summary>
        /// Prefers the history name. A file with history name a.txt and current name b.txt is keyed
        /// by a.txt.
        /// </summary>
        string Name(Local.Merged local)
        {
            return local.Previous?.Name ?? local.Current?.Name;
        }

        string Name(Remote.Merged remote)
        {
            return remote.Previous?.Name ?? remote.Current?.Name;
        }

        protected override bool CanMatch(Local.Merged local)
        {
            return !string.IsNullOrEmpty(Name(local));
        }

        protected override string KeySelector(Remote.Merged remote)
        {
            return fsSettings.Normalize(Name(remote));
        }

        protected override bool CanMatch(Remote.Merged remote)
        {
            return !string.IsNullOrEmpty(Name(remote));
        }

        protected override string KeySelector(Local.Merged local)
        {
            return fsSettings.Normalize(Name(local));
        }
    }
}
