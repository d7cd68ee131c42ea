namespace Obrotro.MeldaRix.GarsaVan.Merge.Files.Local
{
    using System.IO;
    using PrimeStorage;

    /// <summary>
    /// Current state of one local file on disk.
    /// </summary>
    struct File
    {
        public string Name;
        public long Size;
        public FileInfo FileInfo;

        public File(FileInfo fi)
        {
            Name = fi.Name;
            Size = fi.Length;
            FileInfo = fi;
        }

        public override string ToString()
        {
            return $"{{Files.Local.File Name:'{Name}' Size:{Size}}}";
        }
    }

    /// <summary>
    /// Last synced state of one local file, built from the history record.
    /// </summary>
    struct History
    {
        public string Name;
        public int? SyncedId;
        public SFPrimeFile PrimeFile;

        public History(SFPrimeFile prime, int? syncedId)
        {
            Name = prime.FileName;
            SyncedId = syncedId;
            PrimeFile = prime;
        }

        public override string ToString()
        {
            return $"{{Files.Local.History Name:'{Name}' SyncedId:{SyncedId}}}";
        }
    }

    /// <summary>
    /// One local file paired with its history entry; either side may be null when nothing matched.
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
            return $"{{Files.Local.Merged Current:{Current} Previous:{Previous}}}";
        }
    }
}
