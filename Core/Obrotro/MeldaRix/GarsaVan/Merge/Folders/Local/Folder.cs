/*
 * Snapshot of a folder found on local disk, built from its DirectoryInfo. The creation time is
 * kept as UTC ticks so it can be compared with the creation time stored in folder history.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local
{
		using System.IO;

		struct Folder
    {
        public string Name;
        public DateTimeUtcTicks Created;
        public DirectoryInfo DirectoryInfo;     // hope not needed

				public Folder(DirectoryInfo di) {
            Name = di.Name;
            Created = new DateTimeUtcTicks(di.CreationTimeUtc);
            DirectoryInfo = di;
        }
        
				public override string ToString()
				{
            return string.Format("{{Folders.Local.Folder {0}:'{1}' {2}:{3}}}",
                "Name", Name,
                "Created", Created
            );
        }
    }
}
