namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders
{
		// Represents a list of changes that are 'merged' into one consolidated list of changes
		struct Merged
    {
        // NOTE Nullable simplifies the logic overhead involved in representing all possible merge combinations
        public Local.Merged? Local;
        /// <summary>
        /// Null when this entry has only a local side.
        /// </summary>
        public Remote.Merged? Remote;

        /// <summary>
        /// Both sides matched across the local and cloud views.
        /// </summary>
        public static Merged Matched(Local.Merged local, Remote.Merged remote)
        {
            return new Merged {
                Local = local,
                Remote = remote
            };
        }

        /// <summary>
        /// Only a Local.Merged argument fills Local; for any other type the "as" conversion yields
        /// null and the result is empty.
        /// </summary>
        public static Merged Unmatched<T>(T one)
        {
            return new Merged
            {
                Local = one as Local.Merged?
        	};
        }

        /// <summary>
        /// A remote entry with no local counterpart.
        /// </summary>
        public static Merged Unmatched(Remote.Merged remote)
        {
            return new Merged
            {
                Remote = remote
            };
        }

        public override string ToString()
        {
            return string.Format("{{Folders.Merged {0}:{1} {2}:{3}}}",
                "Local", Local,
                "Remote", Remote
            );
        }
    }
}
