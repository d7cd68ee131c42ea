using System;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    /// <summary>
    /// One change seen by a folder monitor. OldFilePath repeats FilePath for changes other than
    /// renames. FileSize is filled in while a created file is still growing, so it takes no part
    /// in equality.
    /// </summary>
    public class SyncFolderChange
    {
        public SyncFolderChangeType ChangeType { get; set; }
        public string FilePath { get; set; }
        public string OldFilePath { get; set; }
        public long FileSize { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as SyncFolderChange;
            return other != null
                && other.ChangeType == ChangeType
                && string.Equals(other.FilePath, FilePath, StringComparison.Ordinal)
                && string.Equals(other.OldFilePath, OldFilePath, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return ((int)ChangeType * 397) ^ (FilePath ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return ChangeType == SyncFolderChangeType.Rename
                ? $"{ChangeType} '{OldFilePath}' -> '{FilePath}'"
                : $"{ChangeType} '{FilePath}'";
        }
    }

    public class FolderMonitorError
    {
        public Exception Error { get; set; }
    }
}
