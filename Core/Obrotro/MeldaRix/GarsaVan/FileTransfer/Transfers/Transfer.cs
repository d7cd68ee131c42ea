/*
 * Base for a file transfer. Subclasses supply the keys, the transfer itself, retry and undo steps,
 * default configs, telemetry, and GetJob, which locates the owning sync job. The shared helpers
 * find that job through the sync engine service and refuse work when the job is stopped. They also
 * set file overlays, make temp paths, report progress through the transfer's Queue, write results
 * to the folder and global databases, and map failures to recorded file errors.
 */
using Obrotro.MeldaRix.GarsaVan.Extensions;
using Obrotro.MeldaRix.GarsaVan;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.Services;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using Dashboard = JalvaRa.SyncEngine.Dashboard;
using SyncCommon.Events.Models;
using SyncCommon.Events.Models.Telemetry;
using SyncCommon.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    abstract class Transfer
    {
        const int KB = 1 << 10;
        const int MB = 1 << 20;
        const int GB = 1 << 30;

        /// <summary>
        /// The file keys under which PendingCollection and InProgressCollection index this
        /// transfer; there may be more than one, and InProgressCollection indexes each.
        /// </summary>
        public abstract IEnumerable<TransferEquatable> EquatableKeys { get; }
        public abstract IList<SingleFileTransfer> ToRetry();
        public abstract SfResult DoTransfer();
        public abstract void UndoProgress();
        public abstract void DeleteFromPrimeGlobalDataBase();
        public abstract TransferConfig DefaultOptimisticConfig();
        public abstract TransferConfig DefaultPessimisticConfig();
        public abstract TelemetryEvent SuccessTelemetry(TimeSpan elapsed);
        public abstract TelemetryEvent FailureTelemetry(string failureReason);

        protected abstract SyncJob GetJob();

        public long Size { get; set; }
        public Zone Zone { get; set; }
        public TransferConfig TransferConfig { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public TransferQueue Queue { get; set; }

        /// <summary>
        /// Any result other than SUCCESS is turned into an exception that names the path.
        /// </summary>
        protected static SyncJob GetJob(SyncEngineService syncEngineService, string localPath)
        {
            SyncJob job;
            SfResult result = syncEngineService.GetJobForPath(localPath, out job, false, true, false);
            if (result == SfResult.SUCCESS)
                return job;
            else
                throw new Exception(string.Format("Unable to retrieve job for local path '{0}'", localPath));
        }

        public static bool IsJobStopped(SyncJob job)
        {
            return job.StopSyncing;
        }

        /// <summary>
        /// Any exception while finding the job counts as stopped, so PendingCollection drops the
        /// transfer from the queue instead of failing.
        /// </summary>
        public bool IsJobStopped()
        {
            try
            {
                return IsJobStopped(GetJob());
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Throws when the job is stopped, so a transfer cannot obtain an API helper for a stopped
        /// job.
        /// </summary>
        protected APIHelper GetApiHelper()
        {
            SyncJob job = GetJob();

            if (IsJobStopped(job))
                throw new Exception("Sync job not in runnable state");

            return Queue.GetApiHelper(job);
        }

        /// <summary>
        /// Sets the overlay for the path; a frozen file is also marked read-only, and any error
        /// while doing so is ignored, so the overlay stays set.
        /// </summary>
        protected static void SetFileState(SyncEngineService syncEngineService, string localPath, SfFileState state)
        {
            GetJob(syncEngineService, localPath).Overlays.Set(localPath, state.ToOverlay());
            if (state == SfFileState.SFS_FROZEN)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(localPath);
                    // The attribute is written only when the file is not already read-only.
                    if (!fileInfo.IsReadOnly)
                        fileInfo.IsReadOnly = true;
                }
                catch
                {
                }
            }
        }

        protected void DeleteLocalFile(string pathToDelete)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try
            {
                if (File.Exists(pathToDelete))
                {
                    trace.Log(FunctionTraceLevel.Info, "{0} Deleting old file", this);
                    // Attributes are reset first because File.Delete fails on a read-only file,
                    // which a frozen file is.
                    File.SetAttributes(pathToDelete, FileAttributes.Normal);
                    File.Delete(pathToDelete);
                }
            }
            finally
            {
                // Exit sits in finally so every Enter is paired with an Exit even when deletion
                // throws.
                trace.Exit();
            }
        }

        /// <summary>
        /// Outside Mono, returns a random name in the temp folder setting with its first dot
        /// removed, e.g. "ab12cd34.xyz" gives "ab12cd34xyz". Under Mono, returns a path in a fixed
        /// folder under /tmp, or in /tmp itself if that folder cannot be created, named with a dot
        /// followed by the name of a file made by GetTempFileName.
        /// </summary>
        protected static string GenerateTempPath()
        {
            if (!SFSUtils.IsMono)
            {
                string filename = Path.GetRandomFileName();
                int dot = filename.IndexOf(".");
                return Path.Combine(Settings.Folders.TempFolder, dot >= 0 ? filename.Remove(dot, 1) : filename); //Stream's temporary directory strips extensions if directory not changed
            }
            else
            {
                string tempPath = string.Format("{0}tmp{1}com.obrotro.meldarix.sync", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);
                if (!Directory.Exists(tempPath))
                {
                    try
                    {
                        Directory.CreateDirectory(tempPath);
                    }
                    catch
                    {
                        tempPath = string.Format("{0}tmp", Path.DirectorySeparatorChar);
                    }
                }

                // Path.GetTempFileName creates an empty file in the system temp folder; only its
                // name is reused here, after a leading dot.
                return string.Format("{0}{1}.{2}", tempPath, Path.DirectorySeparatorChar, Path.GetFileName(Path.GetTempFileName()));
            }
        }

        /// <summary>
        /// The progress sink is looked up once, when the handler is made. Each callback forwards
        /// done and total and swallows errors, so reporting cannot fail a transfer.
        /// </summary>
        protected Action<long, long> GetFileTransferStatusHandler(string localPath)
        {
            var progress = Queue.GetFileProgressSingle(GetJob(), localPath);
            return (done, total) =>
            {
                try
                {
                    progress.SendStatus(done, total);
                }
                catch (Exception)
                {
                }
            };
        }

        // return true if valid
        protected bool ValidateFileFormat(string extension, string tempFilePath)
        {
            using (var fileStream = File.Open(tempFilePath, FileMode.Open, FileAccess.Read))
            {
                return Queue.GetFileFormatValidator().Validate(extension, fileStream);
            }
        }

        /// <summary>
        /// The folder database is written first; because both helpers rethrow, a failure there
        /// leaves the global record unwritten.
        /// </summary>
        protected static void UpdateFolderAndGlobalPrimeDatabases(SyncEngineService syncEngineService, string fileOrFolderLocalPath, DirectoryEntry4 sfFile, SFFileAction action, long localLastWriteTimeUtcTicks)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                UpdateFolderPrimeDatabase(syncEngineService, fileOrFolderLocalPath, sfFile, localLastWriteTimeUtcTicks);
                UpdateGlobalPrimeDatabase(syncEngineService, fileOrFolderLocalPath, sfFile, action);
            }
            finally
            {
                trace.Exit();
            }
        }

        protected static void UpdateFolderPrimeDatabase(SyncEngineService syncEngineService, string fileOrFolderLocalPath, DirectoryEntry4 sfFile, long localLastWriteTimeUtcTicks)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                trace.Log(FunctionTraceLevel.Info, "Writing to local folder database");
                GetPrimeStorage(syncEngineService, fileOrFolderLocalPath).UpdateOrInsert(sfFile, fileOrFolderLocalPath, localLastWriteTimeUtcTicks);
            }
            catch (Exception exception)
            {
                trace.Error("Failed to update local database for '{0}'", fileOrFolderLocalPath);
                trace.Except(exception);
                // Logged and then rethrown, so the caller still sees the failure.
                throw;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Adds a recent-files entry stamped with the current UTC time. It counts as the user's own
        /// for any upload, or when the creator id matches the signed-in user.
        /// </summary>
        protected static void UpdateGlobalPrimeDatabase(SyncEngineService syncEngineService, string fileOrFolderLocalPath, DirectoryEntry4 sfFile, SFFileAction action)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                GetDashboardData(syncEngineService).RecentFiles.Add(
                    localPath: fileOrFolderLocalPath,
                    syncedAtUtc: DateTime.UtcNow,
                    creatorName: sfFile.CreatorDisplayName,
                    createdBySelf: (action == SFFileAction.SFACT_UPLOAD) || IsCurrentMeldaRixUser(sfFile.CreatorID));
            }
            catch (Exception exception)
            {
                trace.Error(string.Format("Failed to update global database for '{0}'", fileOrFolderLocalPath));
                trace.Except(exception);
                throw;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// These helpers pass the path, and the size where given, to the queue's overall progress
        /// object: for a transfer started, completed, rolled back on failure, or undone.
        /// </summary>
        protected void ReportTransferStarting(string localPath)
        {
            Queue.GetFileProgressAll().OnFileTransferStarted(localPath);
        }
        protected void ReportTransferCompleted(string localPath, long size)
        {
            Queue.GetFileProgressAll().OnFileTransferCompleted(localPath, size);
        }
        protected void ReportTransferFailed(string localPath, long size)
        {
            Queue.GetFileProgressAll().RollbackFile(localPath, size);
        }
        /// <summary>
        /// Public overload that takes a path and size; the abstract UndoProgress() is the one
        /// PendingCollection calls for dropped transfers.
        /// </summary>
        public void UndoProgress(string localPath, long size)
        {
            Queue.GetFileProgressAll().Undo(localPath, size);
        }

        protected static void AddErrorToGlobalPrimeDatabase(SyncEngineService syncEngineService, string localPath, SFFileAction failedAction, SfResult failureReason)
        {
            // Integrity check failures add no file error at all.
            if (failureReason == SfResult.ERR_INTEGRITY_CHECK_FAILED)
                return;

            FileErrorCode errorCode;
            // Maps each known failure to a file error code. Server errors are split by whether the
            // failed action was a download, and anything unlisted becomes UnknownNonMobileFile.
            switch (failureReason)
            {
                case SfResult.ERR_INSUFFICIENT_DISK_SPACE:
                    errorCode = FileErrorCode.ErrorInsufficientDiskSpace;
                    break;
                case SfResult.ERR_INVALID_FILE_NAME:
                    errorCode = FileErrorCode.ErrorInvalidFileName;
                    break;
                case SfResult.ERR_MELDARIX_SERVER_ERROR:
                    errorCode = failedAction == SFFileAction.SFACT_DOWNLOAD ? FileErrorCode.ErrorDownloadingFileOnServer : FileErrorCode.ErrorUploadingFileToServer;
                    break;
                case SfResult.ERR_FILE_ACCESS_DENIED:
                    errorCode = FileErrorCode.ErrorSupportedExceedsMaximumNumber;
                    break;
                case SfResult.ERR_INVALID_FILE_TYPE:
                    errorCode = FileErrorCode.ErrorInvalidFileType;
                    break;
                default:
                    errorCode = FileErrorCode.UnknownNonMobileFile;
                    break;
            }

            AddErrorToGlobalPrimeDatabase(syncEngineService, localPath, errorCode);
        }

        /// <summary>
        /// Only PathTooLongException gets its own code; every other exception is recorded as
        /// UnknownNonMobileFile.
        /// </summary>
        protected static void AddErrorToGlobalPrimeDatabase(SyncEngineService syncEngineService, string localPath, Exception exception)
        {
            if (exception is PathTooLongException)
                AddErrorToGlobalPrimeDatabase(syncEngineService, localPath, FileErrorCode.ErrorPathTooLong);
            else
                AddErrorToGlobalPrimeDatabase(syncEngineService, localPath, FileErrorCode.UnknownNonMobileFile);
        }

        private static void AddErrorToGlobalPrimeDatabase(SyncEngineService syncEngineService, string localPath, FileErrorCode errorMessage)
        {
            SFSUtils.AddErrorToGlobalPrime(syncEngineService, localPath, errorMessage);
        }

        protected static bool LocalPathsEqual(string localPath1, string localPath2)
        {
            return SFSUtils.LocalPathsEqual(localPath1, localPath2);
        }

        protected static bool MeldaRixIdsEqual(string sfId1, string sfId2)
        {
            return SFSUtils.MeldaRixIdsEqual(sfId1, sfId2);
        }

        protected static bool IsCurrentMeldaRixUser(string meldaRixUserId)
        {
            // Compares against the user id in the current settings.
            return MeldaRixIdsEqual(meldaRixUserId, Settings.User.UserId);
        }

        protected PrimeStorage.PrimeStorageRoot GetPrimeStorage()
        {
            return GetJob().PrimeStorage;
        }

        protected static PrimeStorage.PrimeStorageRoot GetPrimeStorage(SyncEngineService syncEngineService, string localPath)
        {
            return GetJob(syncEngineService, localPath).PrimeStorage;
        }

        /// <summary>
        /// A failed dashboard lookup throws rather than returning a null model.
        /// </summary>
        protected static Dashboard.DataModel GetDashboardData(SyncEngineService syncEngineService)
        {
            Dashboard.DataModel model;
            if (syncEngineService.GetDashboardDataModel(out model) != SfResult.SUCCESS)
                throw new Exception("Dashboard missing");

            return model;
        }

        /// <summary>
        /// Records the checkout state, with its expiry, owner flag and lock id, in the dashboard's
        /// CICO data.
        /// </summary>
        protected static void UpdateGlobalPrimeWithCheckOutState(SyncEngineService syncEngineService, string localPath, bool checkedOutBySelf, DateTime checkoutExpiresAtUtc, string lockId)
        {
            GetDashboardData(syncEngineService).CICO.SetCheckOutState(new Dashboard.CheckedOutFile(localPath, checkoutExpiresAtUtc, checkedOutBySelf, lockId));
        }
    }
}
