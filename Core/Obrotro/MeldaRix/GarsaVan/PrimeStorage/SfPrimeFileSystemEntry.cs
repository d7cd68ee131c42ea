/*
 * Describes the file and folder entries kept in the prime tree. They are built either from a
 * DirectoryEntry4, with no Uid yet, or from stored values that include a Uid. The base class holds
 * the store identity, parent link, name and the create/update flags that PrimeFolder.Write acts
 * on. Folders add two tick timestamps; files add size, hash, local time and stream id.
 */
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.Services;
using System;

namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    internal abstract class SfPrimeFileSystemEntry
    {
        protected SfPrimeFileSystemEntry(DirectoryEntry4 de)
        {
            ID = de.ID;
            
            // Incoming names pass through SFSUtils.NormalizeStringToComposed unless null. The
            // stored-values constructor takes names as given.
            FileName = de.FileName == null ? null : SFSUtils.NormalizeStringToComposed(de.FileName);
        }

        /// <summary>
        /// Used for stored rows: Uid is always set, so NeedsCreate is false.
        /// </summary>
        protected SfPrimeFileSystemEntry(UInt64 uid, String id, UInt64? parentUniqueId, String fileName)
        {
            Uid = uid;
            ID = id;
            ParentUniqueId = parentUniqueId;
            FileName = fileName;
        }

        public UInt64? Uid { get; set; }

        public UInt64? ParentUniqueId { get; set; }

        public Boolean NeedsUpdate { get; set; }
        
        /// <summary>
        /// Derived, not stored: an entry without a Uid is inserted on the next Write, and setting
        /// Uid afterwards turns this off.
        /// </summary>
        public Boolean NeedsCreate => !Uid.HasValue;

        public String ID { get; protected set; }

        public String FileName { get; set; }
    }

    internal class SFPrimeFolder : SfPrimeFileSystemEntry
    {
        public SFPrimeFolder(UInt64 uid, String id, UInt64? parentUniqueId, String fileName, Int64 progenyEditDateUtcTicks, Int64 localCreateDateUtcTicks)
            : base(uid, id, parentUniqueId, fileName)
        {
            ProgenyEditDateUtcTicks = progenyEditDateUtcTicks;
            LocalCreateDateUtcTicks = localCreateDateUtcTicks;
        }

        public SFPrimeFolder(DirectoryEntry4 de, Int64 localCreateUtcTicks)
            : base(de)
        {
            ProgenyEditDateUtcTicks = de.ProgenyEditDateUtcTicks;
            // The local creation time comes from the caller, not from de.
            LocalCreateDateUtcTicks = localCreateUtcTicks;
        }

        public Int64 ProgenyEditDateUtcTicks { get; }

        public Int64 LocalCreateDateUtcTicks { get; }

        public override String ToString()
        {
            return $"PrimeFolder({Uid}): {FileName} {ProgenyEditDateUtcTicks} {LocalCreateDateUtcTicks}";
        }
    }

    internal class SFPrimeFile : SfPrimeFileSystemEntry
    {
        public SFPrimeFile(UInt64 uid, String id, UInt64? parentUniqueId, String fileName, Int64 fileSizeBytes, String hash, Int64 localDateUtcTicks, String streamId)
            : base(uid, id, parentUniqueId, fileName)
        {
            FileSizeBytes = fileSizeBytes;
            Hash = hash;
            LocalDateUtcTicks = localDateUtcTicks;
            StreamId = streamId;
        }

        public SFPrimeFile(DirectoryEntry4 de, Int64 localLastWriteUtcTicks)
            : base(de)
        {
            Hash = de.Hash;
            FileSizeBytes = de.SizeBytes;
            // Size, hash and stream id come from de, but the local time is the caller's last-write
            // ticks.
            LocalDateUtcTicks = localLastWriteUtcTicks;
            StreamId = de.StreamId;
        }

        public Int64 FileSizeBytes { get; }

        public String Hash { get; }

        public Int64 LocalDateUtcTicks { get; }

        public String StreamId { get; }

        public override String ToString()
        {
            return $"PrimeFile({Uid}): {FileName} {Hash} {LocalDateUtcTicks} {StreamId}";
        }
    }
}
