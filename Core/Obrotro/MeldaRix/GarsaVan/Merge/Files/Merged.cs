/*
 * Holds the result of pairing one file across the two sync ends: the current file and its history
 * record on the local side, and the same two on the remote side. The three factories build it from
 * the per-side merge results. They fill both sides when a cross-side match was found and one side
 * otherwise, and the fields they leave unset stay null.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Files
{
		using Local;
		using Remote;

		struct Merged
    {
        public Local.File? LocalCurrent;
        public Local.History? LocalPrevious;
        public Remote.File? RemoteCurrent;
        public Remote.History? RemotePrevious;

        public static Merged Matched(Local.Merged local, Remote.Merged remote)
        {
            return new Merged
            {
                LocalCurrent = local.Current,
                LocalPrevious = local.Previous,
                RemoteCurrent = remote.Current,
                RemotePrevious = remote.Previous
            };
        }

        public static Merged Unmatched(Local.Merged local)
        {
            return new Merged
            {
                LocalCurrent = local.Current,
                LocalPrevious = local.Previous
            };
        }

        public static Merged Unmatched(Remote.Merged remote)
        {
            return new Merged
            {
                RemoteCurrent = remote.Current,
                RemotePrevious = remote.Previous
            };
        }

        /// <summary>
        /// True when the file is absent now on at least one end. This holds for every record built
        /// by either Unmatched factory, because that factory leaves the other side's Current null.
        /// </summary>
        public bool NoLocalOrNoRemote()
        {
            return LocalCurrent == null || RemoteCurrent == null;
        }

        public override string ToString()
        {
            return string.Format("{{Files.Merged {0}:{1} {2}:{3} {4}:{5} {6}:{7}}}",
                "LocalCurrent", LocalCurrent,
                "LocalPrevious", LocalPrevious,
                "RemoteCurrent", RemoteCurrent,
                "RemotePrevious", RemotePrevious
            );
        }
    }
}
