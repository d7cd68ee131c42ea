/*
 * Folder as currently listed on the remote end. The name and item ID are copied out of the
 * DirectoryEntry4 it came from, and that entry is kept alongside them, though ToString leaves it
 * out.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote
{
		using Obrotro.MeldaRix.Services;

		struct Folder
    {
        public string Name;     // Aim to minimize as much of Services.DirectoryEntry4; Use this where possible!
        public string ItemID;
        public DirectoryEntry4 SfFolder;
        
				public Folder(DirectoryEntry4 de) {
            Name = de.Name;
            ItemID = de.ID;
            SfFolder = de;
        }

        public override string ToString()
        {
            return string.Format("{{Folders.Remote.Folder {0}:'{1}' {2}:{3}}}",
                "Name", Name,
                "ItemID", ItemID
            );
        }
    }
}
