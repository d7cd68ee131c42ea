namespace Obrotro.MeldaRix.GarsaVan.Merge.Files.Remote
{
    using Obrotro.MeldaRix.Services;
    using PrimeStorage;

    /// <summary>
    /// Current state of one file on the cloud share.
    /// </summary>
    struct File
    {
        public string Name;
        public string ItemID;
        public DirectoryEntry4 SfFile;

        public File(DirectoryEntry4 de)
        {
            Name = de.FileName;
            ItemID = de.ID;
            SfFile = de;
        }

        public override string ToString()
        {
            return $"{{Files.Remote.File Name:'{Name}' ItemID:{ItemID}}}";
        }
    }

    /// <summary>
    /// Last synced state of one remote file, built from the history record.
    /// </summary>
    struct History
    {
        public string Name;
        public string ItemID;
        public int? SyncedId;
        public SFPrimeFile PrimeFile;

        public History(SFPrimeFile prime, int? syncedId)
        {
            Name = prime.FileName;
            ItemID = prime.ID;
            SyncedId = syncedId;
            PrimeFile = prime;
        }

        public override string ToString()
        {
            return $"{{Files.Remote.History Name:'{Name}' ItemID:{ItemID} SyncedId:{SyncedId}}}";
        }
    }

    /// <summary>
    /// One remote file paired with its history entry; either side may be null when nothing
    /// matched.
    /// </summary>
    struct Merged
    {
        public File? Current;
        public History? Previous;

        public static Merged Matched(File current, History previous)
        {
            return new Merged { Current = current, Previous = previous };
        }

        public static Merged Unmatched(File current)
        {
            return new Merged { Current = current };
        }

        public static Merged Unmatched(History previous)
        {
            return new Merged { Previous = previous };
        }

        public override string ToString()
        {
            return $"{{Files.Remote.Merged Current:{Current} Previous:{Previous}}}";
        }
    }
}
