/*
 * Holds one sync job's identity for the local and remote folders, along with its counts, zone,
 * error state and the objects its sync work shares. The copy constructor copies the strings and
 * builds a new excluded-id set, but it still shares Overlays and PrimeStorage. ShallowCopy shares
 * every reference. SaveJobUpToDate records a folder's progeny edit ticks and writes the whole job
 * back through SyncConfig under its Id. GetRootFolderTypeFromPath classifies a local path against
 * the configured folder locations.
 */
using System;
using System.Collections.Generic;
using JalvaRa.SyncEngine;
using JalvaRa.Diagnostics;
using Obrotro.MeldaRix.GarsaVan.Utils;
using System.Reflection;
using Obrotro.MeldaRix.Services;
using JalvaRa.API;
using API = JalvaRa.API;

namespace Obrotro.MeldaRix.GarsaVan
{
    public class SyncJob
    {
        public SyncJob()
        {
            ProgenyEditDateUtcTicks = 0;
            ZkProxyUri = String.Empty;
            ExcludedFolderIds = new HashSet<string>();
            RootFolderType = API.RootFolderType.Unknown;
            ErrorResult = SfResult.Success;
        }

        // Get a copy of given sync job. Not for deep level members
        public SyncJob(SyncJob syncJob)
        {
            // Overlays and PrimeStorage are reference copies, so both jobs use the same objects.
            Overlays = syncJob.Overlays;
            ProgenyEditDateUtcTicks = syncJob.ProgenyEditDateUtcTicks;
            ZkProxyUri = syncJob.ZkProxyUri.SafeStringCopy();
            Id = syncJob.Id;
            FolderId = syncJob.FolderId.SafeStringCopy();
            FileName = syncJob.FileName.SafeStringCopy();
            MeldaRixFolderPath = syncJob.MeldaRixFolderPath.SafeStringCopy();
            FileCount = syncJob.FileCount;
            SizeBytes = syncJob.SizeBytes;
            Zone = syncJob.Zone;
            CheckedJobZone = syncJob.CheckedJobZone;
            ErrorResult = syncJob.ErrorResult;
            RootFolderType = syncJob.RootFolderType;
            // The source path is trimmed here and again by the setter. A null source path throws
            // NullReferenceException.
            LocalFolderPath = syncJob.LocalFolderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar).SafeStringCopy();
            PrimeStorage = syncJob.PrimeStorage;

            // A fresh set is built, so changing the copy's exclusions leaves the source job's set
            // unchanged.
            ExcludedFolderIds = new HashSet<string>();
            foreach (var excludedFolderId in syncJob.ExcludedFolderIds)
            {
                ExcludedFolderIds.Add(excludedFolderId.SafeStringCopy());
            }
        }

        /// <summary>
        /// MemberwiseClone copies fields only, so the clone and this job share ExcludedFolderIds,
        /// Overlays, PrimeStorage and PauseController.
        /// </summary>
        public SyncJob ShallowCopy()
        {
            return (SyncJob) this.MemberwiseClone();
        }

        public override string ToString()
        {
            // Reads the backing field, which the setter has already stripped of trailing
            // separators.
            return string.Format("SyncJob(Local:'{0}' Remote:'{1}')", _localFolderPath, FolderId);
        }

        public uint Id { get; set; }
        public int FileCount { get; set; }
        public Int64? SizeBytes { get; set; }
        public string FolderId { get; set; } // MeldaRix Account Root/Personal/account/folder1 Folder's ItemId
        public string MeldaRixFolderPath { get; set; } // MeldaRix Account Root/Personal/account/folder1
        public long ProgenyEditDateUtcTicks { get; set; }

        /// <summary>
        /// A null folder reports Success and leaves the stored ticks untouched. Otherwise the
        /// in-memory ticks are updated first, so they stay changed even when the save fails and
        /// Failure is returned.
        /// </summary>
        public SfResult SaveJobUpToDate(DirectoryEntry4 lastKnownMeldaRixFolder)
        {
            if (lastKnownMeldaRixFolder == null)
            {
                return SfResult.Success;
            }

            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Data);
            try
            {
                ProgenyEditDateUtcTicks = lastKnownMeldaRixFolder.ProgenyEditDateUtcTicks;

                // The config is created with a null argument and disposed at the end of the block.
                // The indexer writes this whole job under its Id, not just the ticks.
                using (SyncConfig sc = new SyncConfig(null))
                {
                    sc[Id] = this;
                }
                

                return SfResult.Success;
            }
            catch (Exception e)
            {
                trace.Error(string.Format("Failed to update job {0} {1} ProgenyEditDate {2} with error {3}", Id, LocalFolderPath, lastKnownMeldaRixFolder.ProgenyEditDateUtcTicks, e));
                return SfResult.Failure;
            }
            finally
            {
                trace.Exit();
            }
        }

        public string ZkProxyUri { get; set; }

        public Zone Zone { get; set; }
        public bool CheckedJobZone { get; set; }

        public string FileName { get; set; }

        private string _localFolderPath;
        public string LocalFolderPath
        {
            get { return _localFolderPath; }
            // TrimEnd removes every trailing separator, so a path ending in two separators loses
            // both. A null value throws NullReferenceException.
            set { _localFolderPath = value.TrimEnd(System.IO.Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// True when the local folder's last segment differs from FileName, for example a local
        /// folder 'Docs (2)' for the remote 'Docs'. GetFileName sees that segment only because the
        /// setter removed the trailing separators.
        /// </summary>
        public bool IsConflictedFolderName { get { return !(System.IO.Path.GetFileName(LocalFolderPath).Equals(FileName, Globals.FileSystemStringComparison)); } }

        public bool IsRootHomeFolder { get { return RootFolderType == API.RootFolderType.Personal; } }

        internal PrimeStorage.PrimeStorageRoot PrimeStorage { get; set; }

        public SfResult ErrorResult { get; set; }

        internal Overlays.Overlays Overlays { get; set; }

        public API.RootFolderType RootFolderType { get; set; }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. Personal compares the path
        /// itself, while Shared, the account root and Favorites compare the path's parent
        /// directory. The account root counts as Shared only when no Personal location is
        /// configured. A null or empty path, no match, or an exception all give Unknown.
        /// </summary>
        internal static API.RootFolderType GetRootFolderTypeFromPath(string localPath)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Data);
            try
            {
                if (string.IsNullOrEmpty(localPath))
                {
                    trace.Error("Can not determine folderType for job {0}. Returning 'Unknown'", localPath);

                    return API.RootFolderType.Unknown;
                }

                string PersonalLocation = SyncCommon.Settings.Settings.Folders.Personal;
                if (!string.IsNullOrEmpty(PersonalLocation)
                       && SFSUtils.LocalPathsEqual(localPath, PersonalLocation))
                {
                    return API.RootFolderType.Personal;
                }

                string parentPath = System.IO.Path.GetDirectoryName(localPath);

                string SharedLocation = SyncCommon.Settings.Settings.Folders.Shared;
                if (!string.IsNullOrEmpty(SharedLocation)
                            && SFSUtils.LocalPathsEqual(parentPath, SharedLocation))
                {
                    return API.RootFolderType.Shared;
                }

                string AcccountLocation = SyncCommon.Settings.Settings.Folders.RootLocation;

                if (string.IsNullOrEmpty(PersonalLocation) 
                        && !string.IsNullOrEmpty(AcccountLocation)
                        && SFSUtils.LocalPathsEqual(parentPath, AcccountLocation))
                {
                    return API.RootFolderType.Shared;
                }

                string FavoritesLocation = SyncCommon.Settings.Settings.Folders.Favorites;
                if (!string.IsNullOrEmpty(FavoritesLocation)
                            && SFSUtils.LocalPathsEqual(parentPath, FavoritesLocation))
                {
                    return API.RootFolderType.Favorites;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and control falls through to the Unknown result below.
                trace.Except(e);
            }

            trace.Error("Can not determine folderType for job {0}. Returning 'Unknown'", localPath);
            trace.Exit();

            return API.RootFolderType.Unknown;
        }

        #region ExcludedFolder Stuff
        /// <summary>
        /// This will exclude a certain folder (and its sub-folders)
        /// During a common file update sweep
        /// </summary>
        public HashSet<String> ExcludedFolderIds { get; set; }

        #endregion ExcludedFolder Stuff

        internal PauseController PauseController { get; set; }

        internal bool Deleted
        {
            get;
            set;
        } = false;

        internal bool StopSyncing
        {
            // Throws NullReferenceException if PauseController was never assigned, even when
            // Deleted is true, because IsPaused is read first.
            get => PauseController.IsPaused || this.Deleted;
        }
        
    }
}
