/*
 * Holds one entry of a remote directory listing as a row for the folder selection UI. The full
 * constructor copies the id, name, file name, creator and size from a DirectoryEntry4, joins the
 * file name onto the parent's local path, and works out a view-only flag. The short constructor
 * makes a placeholder that carries only a node name and an id. Size is stored twice, as bytes and
 * as display text, and SetFolderSize updates both together. Instances sort by byte size alone.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Obrotro.MeldaRix.ApiV3.ApiCalls;
using Obrotro.MeldaRix.Services;
using Obrotro.MeldaRixSync.Config.UI.Properties;
using SyncCommon.Settings;
using TopLevelNameEnum = Obrotro.MeldaRix.RegistryKeys.TopLevelNameEnum;

namespace Obrotro.MeldaRixSync.Config.UI {
    /// <summary>
    ///     Represents a File Resource information on a /home node from SF.
    /// </summary>
    public class FolderNodeData : IComparable<FolderNodeData> {
        public const string FavoriteFolderId = "favorites";
        public const string SharedFolderId = "allshared";

        public const string MyFilesAndFolderIdStartsWith = "foh";
        public const string MyFolderIdTop = "top";

        public const int COLUMN_NAME = 0;
        public const int COLUMN_SIZE = 1;
        public const int COLUMN_CREATOR = 2;

        public string NodeName { get; set; }

        public string FolderId { get; private set; }

        public string DisplayName { get; set; }

        public string FileName { get; private set; }

        public string LocalFullPath { get; private set; }

        public string CreatorID { get; private set; }

        public string CreatorFirstName { get; private set; }

        public string CreatorLastName { get; private set; }

        public string SizeString { get; private set; }

        public long SizeInBytes { get; private set; }

        public bool CanCheck { get; set; }

        public bool IsEnforced { get; set; }

        public bool IsViewOnly { get; set; }

        public TopLevelNameEnum category { get; set; }

        public FolderNodeData(string nodeName, DirectoryEntry4 item, string parentPath, TopLevelNameEnum category) {
            NodeName = nodeName;
            FolderId = item.ID;
            DisplayName = item.Name;

            FileName = item.FileName;
            // Path.Combine returns item.FileName on its own when that name is rooted, and throws
            // ArgumentNullException when it is null.
            LocalFullPath = Path.Combine(parentPath, item.FileName);

            CreatorID = item.CreatorID;
            CreatorFirstName = item.CreatorFirstName;
            CreatorLastName = item.CreatorLastName;

            SizeInBytes = item.SizeBytes;
            SizeString = CalculateFolderSize(item);
            // can always be resselected
            CanCheck = true;
            // initial value
            IsEnforced = false;

            // Missing download or upload rights count as allowed, and missing view rights count as
            // denied. For example, CanDownload=false, CanUpload=false, CanView=true gives true,
            // while CanDownload=null makes it false.
            IsViewOnly = !(item.CanDownload ?? true) && !(item.CanUpload ?? true) && (item.CanView ?? false);

            this.category = category;
        }

        /// <summary>
        /// Joins both names with one space when both are present. Otherwise it returns whichever
        /// single name is non-empty, or an empty string when neither is, and never returns null.
        /// </summary>
        public string CreatorGetFullName() {
            if (!string.IsNullOrEmpty(CreatorFirstName) && !string.IsNullOrEmpty(CreatorLastName))
                return CreatorFirstName + " " + CreatorLastName;

            if (!string.IsNullOrEmpty(CreatorFirstName))
                return CreatorFirstName;

            if (!string.IsNullOrEmpty(CreatorLastName))
                return CreatorLastName;

            return "";
        }

        /// <summary>
        /// Sets only the name and id, so every other property keeps its default: null strings,
        /// SizeInBytes 0, CanCheck and IsViewOnly false, and the enum's zero value for category.
        /// </summary>
        public FolderNodeData(string nodeName, string folderId) {
            NodeName = nodeName;
            FolderId = folderId;
        }

        public string CalculateFolderSize(DirectoryEntry4 folderRecord) {
            return PreferencesUI.Utils.Converters.ByteSizeToDisplayString(folderRecord.SizeBytes);
        }

        /// <summary>
        /// SizeInBytes and SizeString must both change here, so the text shown never differs from
        /// the number used by CompareTo.
        /// </summary>
        public void SetFolderSize(long size) {
            SizeInBytes = size;
            SizeString = PreferencesUI.Utils.Converters.ByteSizeToDisplayString(size);
        }

        /// <summary>
        /// Any instance sorts after null, and names play no part in the order. For example, 10
        /// bytes compared with 20 bytes gives a negative result.
        /// </summary>
        public int CompareTo(FolderNodeData other) {
            if (other == null)
                return 1;

            // always compare size in this case
            return SizeInBytes.CompareTo(other.SizeInBytes);
        }

    }
}
