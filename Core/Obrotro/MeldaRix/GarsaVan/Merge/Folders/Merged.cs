/*
 * Holds up to four views of one folder: its current and previously recorded state, on the local
 * side and on the remote side. Matched copies both sides from a local and a remote merge result.
 * Each Unmatched overload copies one side and leaves the other side's fields null.
 * NoLocalOrNoRemote reports whether either current view is missing.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders
{
    internal struct Merged
    {
        public System.Nullable<Local.Folder> LocalCurrent;
        public System.Nullable<Local.History> LocalPrevious;
        public System.Nullable<Remote.Folder> RemoteCurrent;
        public System.Nullable<Remote.History> RemotePrevious;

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
        /// True when either current view is null, even if that side still has a previous history
        /// entry.
        /// </summary>
        public bool NoLocalOrNoRemote()
        {
            return LocalCurrent == null || RemoteCurrent == null;
        }

        public override string ToString()
        {
            return $"{{Folders.Merged {nameof(LocalCurrent)}:{LocalCurrent} {nameof(LocalPrevious)}:{LocalPrevious} {nameof(RemoteCurrent)}:{RemoteCurrent} {nameof(RemotePrevious)}:{RemotePrevious}}}";
        }
    }
}
