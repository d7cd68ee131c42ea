/*
 * Models folder data for a preferences view. FolderNodeData copies a DirectoryEntry4 record's id,
 * names, creator, size and access flags, and builds its local path from a parent path.
 * JobFolderSizeInfo carries a job's size, breadcrumb folder ids and active or enforced flags.
 * TopNode pairs a root label and FolderType with a list of Folder objects, and each Folder holds
 * its own nested subfolders. FolderNodeData instances order by byte size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using PreferencesUI.Utils;
using PreferencesUI.ViewModel;
using Obrotro.MeldaRix.Services;

// ReSharper disable ArrangeThisQualifier

namespace PreferencesUI.DataModel
{
    public class FolderNodeData : IComparable<FolderNodeData>
    {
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

        // creator properties

        public string CreatorID { get; private set; }
        public string CreatorFirstName { get; private set; }
        public string CreatorLastName { get; private set; }

        // size properties
        public string SizeString { get; private set; }
        public long SizeInBytes { get; private set; }
        public int FileCount { get; private set; }

        public string LocalFullPath { get; private set; }
        public bool CanCheck { get; set; }
        public bool? IsEnforced { get; set; }
        public bool IsViewOnly { get; set; }

        public bool IsDisabledSelectiveSync { get; set; }

        /// <summary>
        /// LocalFullPath joins parentPath with the entry's FileName, so "C:\Sync" and "Docs" give
        /// "C:\Sync\Docs". CanCheck starts true and selective sync starts enabled.
        /// </summary>
        public FolderNodeData(string nodeName, DirectoryEntry4 item, string parentPath, bool? enforcedFolderValue)
        {
            NodeName = nodeName;
            FolderId = item.ID;
            DisplayName = item.Name;
            FileName = item.FileName;

            CreatorID = item.CreatorID;
            CreatorFirstName = item.CreatorFirstName;
            CreatorLastName = item.CreatorLastName;

            SizeInBytes = item.SizeBytes;
            FileCount = item.FileCount;
            SizeString = CalculateFolderSize(item);

            LocalFullPath = Path.Combine(parentPath, item.FileName);
            CanCheck = true;
            IsEnforced = enforcedFolderValue;
            bool? canDownnload = item.CanDownload;
            bool? canUpload = item.CanUpload;
            // View-only only when both flags are present and false; a null in either leaves
            // IsViewOnly false.
            IsViewOnly = canDownnload.HasValue && canDownnload.Value == false && canUpload.HasValue && canUpload.Value == false;
            IsDisabledSelectiveSync = false;
        }

        /// <summary>
        /// Joins first and last name with one space when both are non-empty, otherwise returns
        /// whichever one is set, and returns an empty string when neither is.
        /// </summary>
        public string CreatorGetFullName()
        {
            var fullname = "";
            if (!string.IsNullOrEmpty(CreatorFirstName) && !string.IsNullOrEmpty(CreatorLastName))
            {
                fullname = CreatorFirstName + " " + CreatorLastName;
            }
            else if (!string.IsNullOrEmpty(CreatorFirstName))
            {
                fullname = CreatorFirstName;
            }
            else if (!string.IsNullOrEmpty(CreatorLastName))
            {
                fullname = CreatorLastName;
            }

            return fullname;
        }

        /// <summary>
        /// Sets only the name and id. Sizes stay zero, strings stay null and CanCheck stays false,
        /// unlike the record-based constructor.
        /// </summary>
        public FolderNodeData(string nodeName, string folderId)
        {
            NodeName = nodeName;
            this.FolderId = folderId;
        }

        public string CalculateFolderSize(DirectoryEntry4 folderRecord)
        {
            // Formatting is delegated to Converters, and only the record's SizeBytes is used.
            return Converters.ByteSizeToDisplayString(folderRecord.SizeBytes);
        }

        /// <summary>
        /// Orders ascending by SizeInBytes, so 10 bytes sorts before 2048. Equal sizes return 0
        /// whatever the names, and a null other returns 1.
        /// </summary>
        public int CompareTo(FolderNodeData other)
        {
            if (other == null)
            {
                return 1;
            }
            return this.SizeInBytes.CompareTo(other.SizeInBytes);
        }
    }

    public class JobFolderSizeInfo
    {
        public JobFolderSizeInfo()
        {
            SizeInBytes = 0;
            BreadCrumbFolderIds = null;
            IsActiveJob = false;
            IsEnforcedJob = false;
            InactiveEnforcedJobFolderData = null;
        }

        public double SizeInBytes { get; set; }
        public List<string> BreadCrumbFolderIds { get; set; }

        public bool IsActiveJob { get; set; }
        public bool IsEnforcedJob { get; set; }

        public FolderNodeData InactiveEnforcedJobFolderData { get; set; }

        /// <summary>
        /// True only for an enforced job that is not active. An active enforced job returns false.
        /// </summary>
        public bool IsInactiveEnforcedJob()
        {
            return (this.IsEnforcedJob && !this.IsActiveJob);
        }
    }

    public class TopNode
    {
        public TopNode(string topNodeName, FolderType topNodeType, FolderNodeData folderData = null)
        {
            this.TopNodeName = topNodeName;
            this.TopNodeType = topNodeType;
            this.FolderData = folderData;
        }

        public string TopNodeName { get; private set; }
        public FolderType TopNodeType { get; private set; }
        /// <summary>
        /// Null when the constructor's optional folderData argument is omitted.
        /// </summary>
        public readonly FolderNodeData FolderData;

        /// <summary>
        /// The list is created once and has no setter, so callers add folders to this instance in
        /// place.
        /// </summary>
        private readonly List<Folder> _folders = new List<Folder>();
        public List<Folder> Folders
        {
            get
            {
                return _folders;
            }
        }
    }

    public class Folder
    {
        public Folder(string folderName)
        {
            this.FolderName = folderName;
        }

        /// <summary>
        /// Each Folder owns its child list, so the tree is built by adding to SubFolders
        /// recursively.
        /// </summary>
        private readonly List<Folder> _subFolders = new List<Folder>();
        public List<Folder> SubFolders
        {
            get
            {
                return _subFolders;
            }
        }

        public string FolderName { get; private set; }
    }
}
