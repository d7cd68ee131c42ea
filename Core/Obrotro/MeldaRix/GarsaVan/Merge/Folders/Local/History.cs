/*
 * Local-side folder record from sync history, built from a stored SFPrimeFolder whose file name
 * and local creation ticks are copied out. One factory takes the folder's full path and the other
 * its parent path. FullPath combines the parent path and the name when no full path was given.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Folders.Local
{
		using System.IO;
		using PrimeStorage;

		// Used to match up folders across the history and latest local folders
		struct History
    {
        public string Name;
        public DateTimeUtcTicks Created;
        public int? SyncedId;
        private string _fullPath;
        private string _parentPath;
        public SFPrimeFolder PrimeFolder;

        public string FullPath
				{ 
						get {
                // A record built by WithParentPath with parent C:\Docs and name Reports gets
                // C:\Docs\Reports here. Path.Combine throws if the parent path was left null as
                // well.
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
            Created = new DateTimeUtcTicks(prime.LocalCreateDateUtcTicks);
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
            return string.Format("{{Folders.Local.History {0}:'{1}' {2}:{3} {4}:{5}}}",
                "Name", Name,
                "Created", Created,
                "SyncedId", SyncedId
            );
        }
    }
}
