/*
 * Remote-side folder record from sync history, built from a stored SFPrimeFolder whose file name
 * and ID are copied out, together with a SyncedId that can be null. The two factories give either
 * the full path or the parent path. FullPath falls back to combining the parent path with the
 * name.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Remote
{
		using System.IO;
		using PrimeStorage;

		// Used to match up folders across the history and latest remote folders
    struct History {
				public string Name;
        public string ItemID;
        public int? SyncedId;
        private string _fullPath;
        private string _parentPath;
        public SFPrimeFolder PrimeFolder;

        public string FullPath
				{ 
						get {
                // A record built by WithParentPath reaches this branch. A parent of /Shared with
                // the name Q1 yields /Shared/Q1 where slash is the separator.
                if (_fullPath == null)
                {
                    _fullPath = Path.Combine(_parentPath, Name);
                }
                return _fullPath;
            }
				}

        private History(SFPrimeFolder prime, int? syncedId, string fullPath, string parentPath)
        {
            Name = prime.FileName;
            ItemID = prime.ID;
            SyncedId = syncedId;
            PrimeFolder = prime;
            _fullPath = fullPath;
            _parentPath = parentPath;
        }

        public static History WithPath(SFPrimeFolder prime, int? syncedId, string fullPath)
        {
            return new History(prime, syncedId, fullPath, null);
        }

        public static History WithParentPath(SFPrimeFolder prime, int? syncedId, string parentPath)
        {
            return new History(prime, syncedId, null, parentPath);
        }

        public override string ToString()
        {
            return string.Format("{{Folders.Remote.History {0}:'{1}' {2}:{3} {4}:{5}}}",
                "Name", Name,
                "ItemID", ItemID,
                "SyncedId", SyncedId
            );
        }
    }
}
