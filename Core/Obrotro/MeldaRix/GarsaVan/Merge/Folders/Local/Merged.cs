/*
 * Pairs a current local folder with its history record, and either field can be null. Matched
 * fills both fields. Each Unmatched overload fills only the side it is given, so a folder with
 * only a current entry has no Previous and one with only a history entry has no Current.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local
{
		struct Merged
    {
        public Folder? Current;
        public History? Previous;

        public static Merged Matched(Folder current, History previous)
        {
            return new Merged
            {
                Current = current,
                Previous = previous
            };
        }

        public static Merged Unmatched(Folder current)
        {
            return new Merged
            {
                Current = current
            };
        }

        public static Merged Unmatched(History previous)
        {
            return new Merged
            {
                Previous = previous
            };
        }

        public override string ToString()
        {
            return string.Format("{{Folders.Local.Merged {0}:{1} {2}:{3}}}",
                "Current", Current,
                "Previous", Previous
            );
        }
    }
}
