using System;

namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    /// <summary>
    /// Compares an entry with the row read back after writing it, and throws naming the first
    /// field that differs. The id the database gives a new entry is not compared.
    /// </summary>
    class SFPrimeValidator
    {
        public void ValidateFilesMatch(SFPrimeFile original, SFPrimeFile dbEntry)
        {
            ValidateEntriesMatch(original, dbEntry);
            Check("FileSizeBytes", original.FileSizeBytes, dbEntry.FileSizeBytes);
            Check("Hash", original.Hash ?? "", dbEntry.Hash ?? "");
            Check("LocalDateUtcTicks", original.LocalDateUtcTicks, dbEntry.LocalDateUtcTicks);
            Check("StreamId", original.StreamId ?? "", dbEntry.StreamId ?? "");
        }

        public void ValidateFoldersMatch(SFPrimeFolder original, SFPrimeFolder dbEntry)
        {
            ValidateEntriesMatch(original, dbEntry);
            Check("ProgenyEditDateUtcTicks", original.ProgenyEditDateUtcTicks, dbEntry.ProgenyEditDateUtcTicks);
            Check("LocalCreateDateUtcTicks", original.LocalCreateDateUtcTicks, dbEntry.LocalCreateDateUtcTicks);
        }

        private static void ValidateEntriesMatch(SfPrimeFileSystemEntry original, SfPrimeFileSystemEntry dbEntry)
        {
            if (original.Uid.HasValue)
            {
                Check("Uid", original.Uid, dbEntry.Uid);
            }
            Check("ParentUniqueId", original.ParentUniqueId, dbEntry.ParentUniqueId);
            Check("ID", original.ID ?? "", dbEntry.ID ?? "");
            Check("FileName", original.FileName, dbEntry.FileName);
        }

        private static void Check<T>(string field, T expected, T actual)
        {
            if (!Equals(expected, actual))
            {
                throw new Exception($"{field} written as '{expected}' but read back as '{actual}'");
            }
        }
    }
}
