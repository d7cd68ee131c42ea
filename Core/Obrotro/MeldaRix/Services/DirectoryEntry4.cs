namespace Obrotro.MeldaRix.Services
{
    /// <summary>
    /// A file or folder of the cloud as the sync engine sees it. Dates are UTC ticks, -1 when the
    /// cloud gave none.
    /// </summary>
    public class DirectoryEntry4
    {
        /// <summary>
        /// "File", "Folder", "Note", "Link" or empty.
        /// </summary>
        public string Type { get; set; }
        public string ID { get; set; }
        public string StreamId { get; set; }
        public string ParentID { get; set; }
        public string FileName { get; set; }
        public string Name { get; set; }
        public string CreatorID { get; set; }
        public string CreatorFirstName { get; set; }
        public string CreatorLastName { get; set; }
        public string CreatorDisplayName => $"{CreatorFirstName} {CreatorLastName}".Trim();
        public long SizeBytes { get; set; }
        public string Hash { get; set; }
        public int FileCount { get; set; }
        public long UploadedDateUtcTicks { get; set; }
        public long ProgenyEditDateUtcTicks { get; set; }
        public long ClientCreatedDateUtcTicks { get; set; }
        public long ClientModifiedDateUtcTicks { get; set; }
        public FileLockDetails FileLockDetails { get; set; }
        public bool? CanDownload { get; set; }
        public bool? CanDeleteCurrentItemRemotely { get; set; }
        public bool? CanUpload { get; set; }
        public bool? CanView { get; set; }
    }
}
