/*
 * Wraps a SyncEngineService so callers get models and exceptions instead of raw SfResult codes.
 * Most methods make one engine call and turn any result other than sfOK into a SyncEngineException
 * holding the numeric code. Engine SyncJob objects become SyncJobModel on the way out, and
 * toEngineSyncJob turns them back on the way in. SyncJobModel keeps excluded folder ids in a set,
 * plus a comma-joined string rebuilt after each change. The Dashboard getter reads the
 * DashboardDataModelService singleton and publishes an event through ISyncEventService when its
 * data is not ready. MeldaRixFolder is a read-only holder of id, name and byte size.
 */
using System;
using System.Collections.Generic;
using JalvaRa.API;
using JalvaRa.SyncEngine;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using SyncCommon.Settings;

namespace SyncEngineDirectAPI
{
    /// <summary>
    /// Mostly a thin translation layer: the engine owns the state, and this class only forwards
    /// calls and maps results.
    /// </summary>
    public class DirectAPI
    {

        /// <summary>
        /// Both fields are assigned only in the constructor and are used without null checks, so a
        /// null passed in fails on the first call that uses it.
        /// </summary>
        private SyncEngineService _syncEngineService;
        private ISyncEventService _eventService;

        public DirectAPI(SyncEngineService syncEngineService, ISyncEventService eventService)
        {
            _syncEngineService = syncEngineService;
            _eventService = eventService;
        }

        /// <summary>
        /// Returns one SyncJobModel per engine job. When the engine reports sfUserHomeNotFound, it
        /// returns an empty list instead of throwing.
        /// </summary>
        public List<SyncJobModel> GetSyncJobs()
        {
            List<SyncJob> syncJobs;
            // Every lookup here asks for copies of the engine's jobs (bFromDirectAPI). Every other
            // non-OK result is turned into a SyncEngineException carrying the numeric SfResult.
            var res = _syncEngineService.GetAllJobs(out syncJobs, bFromDirectAPI: true);
            if (res != SfResult.sfOK)
            {
                if (res == SfResult.sfUserHomeNotFound)
                {
                    //This is a case in which our application is up and running but something has gone wrong on engine side
                    return new List<SyncJobModel>();
                }
                throw new SyncEngineException((uint)res);
            }
            // ConvertAll keeps the engine's order and builds each model through the internal
            // SyncJob constructor.
            return syncJobs.ConvertAll<SyncJobModel>((SyncJob syncJob) =>
            {
                return new SyncJobModel(syncJob);
            });
        }

        /// <summary>
        /// jobId is cast to int, so in the default unchecked context a value above int.MaxValue
        /// wraps to a negative id, for example 4294967295 becomes -1.
        /// </summary>
        public SyncJobModel GetSyncJob(uint jobId)
        {
            SyncJob syncJob;
            var res = _syncEngineService.GetJobById((int)jobId, out syncJob, bFromDirectAPI: true);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return new SyncJobModel(syncJob);
        }

        /// <summary>
        /// localPath is passed to the engine unchanged; any path matching happens inside
        /// GetJobForPath.
        /// </summary>
        public SyncJobModel GetSyncJobForPath(string localPath)
        {
            SyncJob syncJob;
            // Any result other than sfOK throws.
            var res = _syncEngineService.GetJobForPath(localPath, out syncJob, bFromDirectAPI: true);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return new SyncJobModel(syncJob);
        }
        /// <summary>
        /// Whether the home job or the first job is chosen is decided by the engine; this wrapper
        /// only maps the result.
        /// </summary>
        public SyncJobModel GetHomeOrFirstSyncJob()
        {
            SyncJob syncJob;
            var res = _syncEngineService.GetHomeOrFirstJob(out syncJob, bFromDirectAPI: true);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return new SyncJobModel(syncJob);
        }


        /// <summary>
        /// The engine assigns the id. The returned model is a fresh copy of the input with that id
        /// set, and the caller's job object keeps its old Id, normally InvalidSyncJobId.
        /// </summary>
        public SyncJobModel AddSyncJob(SyncJobModel job)
        {
            int newId;
            var res = _syncEngineService.AddNewJob(job.toEngineSyncJob(), out newId);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            SyncJobModel sj = new SyncJobModel(job);
            sj.Id = (uint)newId;
            return sj;
        }

        /// <summary>
        /// Changes the engine's exclusion list only. A SyncJobModel fetched earlier keeps its own
        /// set, so it must be fetched again to see the change.
        /// </summary>
        public void AddExcludedFolderForJob(uint jobId, String folderId, String localPath)
        {
            var res = _syncEngineService.AddExcludedFolderForJob((int)jobId, folderId, localPath);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        /// <summary>
        /// Same as AddExcludedFolderForJob but removes. Any non-OK result, including a folder that
        /// was never excluded if the engine reports it so, becomes an exception.
        /// </summary>
        public void RemoveExcludedFolderForJob(uint jobId, String folderId, String localPath)
        {
            var res = _syncEngineService.RemoveExcludedFolderForJob((int)jobId, folderId, localPath);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        /// <summary>
        /// Clears every exclusion for the job on the engine side; local models are not touched.
        /// </summary>
        public void RemoveAllExcludedFolderForJob(uint jobId)
        {
            var res = _syncEngineService.RemoveAllExcludedFolderForJob((int)jobId);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        /// <summary>
        /// Asks the engine for a full sync of all jobs at once; a single non-OK result throws for
        /// the whole call.
        /// </summary>
        public void SyncAllSyncJobs()
        {
            var res = _syncEngineService.FullSyncAllJobs();
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }
        /// <summary>
        /// userAction selects between the user and internal pause paths. The engine calls' results
        /// are not inspected, so this method never throws on its own.
        /// </summary>
        public void PauseAllSyncJobs(bool userAction)
        {
            if (userAction)
            {
                _syncEngineService.UserPause();
            }
            else
            {
                _syncEngineService.InternalPause();
            }
        }

        /// <summary>
        /// Mirrors PauseAllSyncJobs, choosing the user or internal unpause path from the same flag.
        /// </summary>
        public void ResumeAllSyncJobs(bool userAction)
        {
            if (userAction)
            {
                _syncEngineService.UserUnpause();
            }
            else
            {
                _syncEngineService.InternalUnpause();
            }
        }

        /// <summary>
        /// jobId gets the same uint-to-int cast as GetSyncJob.
        /// </summary>
        public void RemoveSyncJob(uint jobId)
        {
            var res = _syncEngineService.RemoveJob((int)jobId);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        /// <summary>
        /// The url out value is returned only when the engine reports sfOK.
        /// </summary>
        public String GetFolderLink(string localPath)
        {
            String url;
            var res = _syncEngineService.GetFolderUrl(localPath, out url, false);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return url;
        }

        /// <summary>
        /// Takes a signed id, unlike the other job methods, and forwards it without a cast.
        /// </summary>
        public void RunSyncJob(int jobId)
        {
            var res = _syncEngineService.RunJob(jobId);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        /// <summary>
        /// Because every other result throws, the SfResult returned here is always sfOK. The same
        /// holds for CheckOutFile, GetFileLink and GetFileLockOwnerUserName.
        /// </summary>
        public SfResult CheckInFile(string path)
        {
            var res = _syncEngineService.CheckInFile(path, true);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return res;
        }

        public SfResult CheckOutFile(string path)
        {
            var res = _syncEngineService.CheckOutFile(path, true);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return res;
        }

        /// <summary>
        /// url is filled by the engine call; on failure the exception means the caller never reads
        /// it.
        /// </summary>
        public SfResult GetFileLink(string localPath, out String url)
        {
            var res = _syncEngineService.GetFileLink(localPath, out url, true);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return res;
        }

        /// <summary>
        /// username is meaningful only when no exception was thrown.
        /// </summary>
        public SfResult GetFileLockOwnerUserName(string path, out String username)
        {
            var res = _syncEngineService.GetFileLockOwnerUserName(path, out username, true);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return res;
        }

        /// <summary>
        /// Forwards a survey-completed notice; a failure to record it throws.
        /// </summary>
        public void NotifySurveyCompleted()
        {
            var res = _syncEngineService.NotifySurveyCompleted();
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }
        /// <summary>
        /// Forwards a survey opt-out notice, with the same error mapping as NotifySurveyCompleted.
        /// </summary>
        public void NotifySurveyOptedOut()
        {
            var res = _syncEngineService.NotifySurveyOptedOut();
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        /// <summary>
        /// errorText is set by the engine; a failed lookup throws instead of leaving a fallback
        /// string.
        /// </summary>
        public void GetLocalizedNotificationString(NotificationCode notification, out string errorText)
        {
            var res = _syncEngineService.GetLocalizedNotificationString(notification, out errorText);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        /// <summary>
        /// Same pattern as GetLocalizedNotificationString, keyed by FileErrorCode.
        /// </summary>
        public void GetLocalizedErrorString(FileErrorCode error, out string errorText)
        {
            var res = _syncEngineService.GetLocalizedErrorString(error, out errorText);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }
        }

        public JalvaRa.SyncEngine.Dashboard.DataModel Dashboard
        {
            get
            {
                // When the dashboard data is not ready, an event is published so listeners can
                // show an unconfigured or initializing state, and then the getter always throws
                // garsaVanNotReady. Callers must treat this exception as "try again later", not as a
                // hard failure.
                if (!DashboardDataModelService.Instance.IsDashboardDataReady)
                {                    
                    // This runs on every get while the data is not ready, so a caller that polls
                    // the property publishes one event per attempt.
                    if (!Settings.User.IsConfigured)
                    {
                        _eventService.Publish(new SyncUnconfiguredEvent());
                    }
                    else
                    {
                        _eventService.Publish(new SyncDashboardDataInitializingEvent());
                    }

                    throw new SyncEngineException((uint)SfResult.garsaVanNotReady);
                }

                return DashboardDataModelService.Instance.DashboardData;
            }
        }

        /// <summary>
        /// Delegates straight to the singleton; the engine service is not involved.
        /// </summary>
        public void FlushDashboardData()
        {
            DashboardDataModelService.Instance.FlushDashboardData();
        }

        /// <summary>
        /// These pass-through methods return the engine's value as it stands, with no SfResult
        /// mapping.
        /// </summary>
        public bool NetworkIsAvailable()
        {
            return _syncEngineService.NetworkIsAvailable();
        }

        /// <summary>
        /// Returns the file's checked-out state as the engine reports it; errors throw.
        /// </summary>
        public SFCheckedOutState GetCicoState(string localPath)
        {
            SFCheckedOutState state;
            var res = _syncEngineService.GetCicoState(localPath, out state);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return state;
        }

        /// <summary>
        /// supportsVersions is returned only after an sfOK result.
        /// </summary>
        public bool FolderSupportsVersions(string localPath)
        {
            bool supportsVersions;
            var res = _syncEngineService.GetFolderSupportsVersions(localPath, out supportsVersions, false);
            if (res != SfResult.sfOK)
            {
                throw new SyncEngineException((uint)res);
            }

            return supportsVersions;
        }

        public bool FinishRemoteWipe()
        {
            return _syncEngineService.FinishRemoteWipe();
        }

        public RootFolderType GetJobFolderTypeFromPath(string localPath)
        {
            return _syncEngineService.GetJobFolderTypeFromPath(localPath);
        }

        public void SetupTempFolder()
        {
            _syncEngineService.SetupTempFolder();
        }
    }

    /// <summary>
    /// Read-only from outside: setters are private and both constructors are internal, so only this
    /// assembly creates instances.
    /// </summary>
    public class MeldaRixFolder
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public long ByteSize { get; private set; }

        internal MeldaRixFolder(string id, string name, long byteSize)
        {
            Id = id;
            Name = name;
            ByteSize = byteSize;
        }

        /// <summary>
        /// Copies the three values from the engine folder without checking it for null.
        /// </summary>
        internal MeldaRixFolder(SFFolder engineMeldaRixFolder)
        {
            Id = engineMeldaRixFolder.ID;
            Name = engineMeldaRixFolder.Name;
            ByteSize = engineMeldaRixFolder.ByteSize;
        }
    }

    /// <summary>
    /// A detached snapshot of a sync job. Edits here reach the engine only when passed back through
    /// AddSyncJob.
    /// </summary>
    public class SyncJobModel
    {
        /// <summary>
        /// Id stays at this value until the engine assigns a real id in AddSyncJob.
        /// </summary>
        public const uint InvalidSyncJobId = 0;

        /// <summary>
        /// Derived cache of the set below. Every change to the set must be followed by
        /// GenerateListOfExcludedFolders, or GetAllExcludedFolders returns stale text.
        /// </summary>
        private string _list_excluded_folder_id;
        private HashSet<string> _set_excluded_folder_id;

        /// <summary>
        /// FileCount starts at 0 and SizeBytes at null, since they are not set here.
        /// </summary>
        public SyncJobModel()
        {
            Id = InvalidSyncJobId;
            FolderId = String.Empty;
            FolderType = RootFolderType.None;
            LocalFolderPath = String.Empty;
            ZkProxyUri = String.Empty;
            _list_excluded_folder_id = String.Empty;
            _set_excluded_folder_id = new HashSet<String>();
        }

        /// <summary>
        /// Builds a new HashSet, so later exclusions added to this copy do not show up in rhs.
        /// ZkProxyUri is assigned directly, unlike the other strings.
        /// </summary>
        public SyncJobModel(SyncJobModel rhs)
        {
            Id = rhs.Id;
            FolderId = SFSUtils.SafeStringCopy(rhs.FolderId);
            FolderType = rhs.FolderType;
            LocalFolderPath = SFSUtils.SafeStringCopy(rhs.LocalFolderPath);
            FileCount = rhs.FileCount;
            ZkProxyUri = rhs.ZkProxyUri;
            SizeBytes = rhs.SizeBytes;

            _set_excluded_folder_id = new HashSet<string>();
            foreach (var folder in rhs._set_excluded_folder_id)
            {
                _set_excluded_folder_id.Add(SFSUtils.SafeStringCopy(folder));
            }

            GenerateListOfExcludedFolders();
        }

        /// <summary>
        /// Excluded ids are added to a new set, so the model does not share the engine job's
        /// collection.
        /// </summary>
        internal SyncJobModel(SyncJob syncJob)
        {
            FolderId = SFSUtils.SafeStringCopy(syncJob.FolderId);
            FolderType = syncJob.RootFolderType;
            LocalFolderPath = SFSUtils.SafeStringCopy(syncJob.LocalFolderPath);
            Id = syncJob.Id;
            FileCount = syncJob.FileCount;
            ZkProxyUri = syncJob.ZkProxyUri;
            SizeBytes = syncJob.SizeBytes;

            _set_excluded_folder_id = new HashSet<string>();
            foreach (var folder in syncJob.ExcludedFolderIds)
            {
                _set_excluded_folder_id.Add(folder);
            }

            GenerateListOfExcludedFolders();
        }

        /// <summary>
        /// Only code in this assembly can set Id, for example AddSyncJob after the engine returns a
        /// new id.
        /// </summary>
        public UInt32 Id { get; internal set; }

        // ID of the virtual drive (top level folder), ex "allshared", "home" and others
        public String FolderId { get; set; }
        public RootFolderType FolderType { get; set; }
        public string LocalFolderPath { get; set; }
        public int FileCount { get; set; }
        public string ZkProxyUri { get; set; }
        public long? SizeBytes { get; set; }

        /// <summary>
        /// A duplicate id leaves the set unchanged, yet the joined string is still rebuilt. No
        /// removal method exists on the model.
        /// </summary>
        public void AddAnExcludedFolder(String folderId)
        {
            _set_excluded_folder_id.Add(folderId);
            GenerateListOfExcludedFolders();
        }

        /// <summary>
        /// Uses the set's default string comparer, so the match is exact and case-sensitive: "Home"
        /// does not match "home".
        /// </summary>
        public bool IsFolderExcluded(String folderId)
        {
            return _set_excluded_folder_id.Contains(folderId);
        }

        /// <summary>
        /// Returns the cached string; with no exclusions it is String.Empty.
        /// </summary>
        public String GetAllExcludedFolders()
        {
            return _list_excluded_folder_id;
        }

        /// <summary>
        /// Builds a new engine job and copies each excluded id into a new set, so the engine object
        /// shares no collection with this model.
        /// </summary>
        internal SyncJob toEngineSyncJob()
        {
            SyncJob sj = new SyncJob();
            sj.FolderId = SFSUtils.SafeStringCopy(FolderId);
            sj.RootFolderType = FolderType;
            sj.LocalFolderPath = SFSUtils.SafeStringCopy(LocalFolderPath);
            sj.Id = Id;
            sj.FileCount = FileCount;
            sj.SizeBytes = SizeBytes;

            sj.ExcludedFolderIds = new HashSet<string>();
            foreach (var folder in _set_excluded_folder_id)
            {
                sj.ExcludedFolderIds.Add(SFSUtils.SafeStringCopy(folder));
            }

            return sj;
        }

        /// <summary>
        /// The join follows the HashSet's enumeration order, which is not sorted: {"a","b"} can
        /// produce "a,b" or "b,a".
        /// </summary>
        private void GenerateListOfExcludedFolders()
        {
            _list_excluded_folder_id = String.Join(",", _set_excluded_folder_id);
        }
    }
}
