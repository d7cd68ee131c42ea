/*
 * Uploads one local file into a remote folder and reports the outcome as an SfResult and a file
 * state. TransferInternal first compares the file with its stored prime record and skips the
 * upload when size, write time and hash still match. Otherwise Upload checks for a lock, sends a
 * temp copy through the API helper as one chunk or threaded, removes the copy, maps failures to
 * results and verifies the remote file before updating the prime databases. File size and zone
 * pick the config, and WillRetryTransfer with the non-retryable lists decides retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Obrotro.MeldaRix.Services;
using static Obrotro.MeldaRix.Services.APIWrapper;

using Obrotro.MeldaRix.GarsaVan.Extensions;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;
using JalvaRa.SyncEngine;
using JalvaRa.Utils;
using SyncCommon.Events.Models.Telemetry;
using SyncCommon.FileSystem;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    /// <summary>
    /// This object is shared between the TransferCoordinator and some TransferQueue
    /// </summary>
    internal class FileUpload : SingleFileTransfer
    {
        private const int KB = 1024;
        private const int MB = KB * 1024;
        private const int GB = MB * 1024;

        // we must upload using threads if file is larger than this threshold. If the zone does not supports standard upload,
        // then the earlier threshold is used as a pessimistic threshold else to optimize on performace of upload the
        // below number of threads is used
        private const int OptimisticThreadedUploadThreshhold = 8 * MB;
        /// <summary>
        /// With these limits, a 5 MB file on a zone that supports standard upload goes single-chunk
        /// under the optimistic config (not above 8 MB) but threaded under the pessimistic one
        /// (above 1 MB).
        /// </summary>
        private const int PessimisticThreadedUploadThreshhold = 1 * MB;

        #region Fields

        /// <summary>
        /// Matched by exact type through List.Contains, so an exception derived from
        /// FileNotFoundException is not treated as non-retryable here.
        /// </summary>
        private static readonly List<Type> NonRetryableExceptionTypes = new List<Type>
        {
            typeof (FileNotFoundException)
        };

        /// <summary>
        /// Results that ShouldRequeueFailedTransfer(SfResult) refuses, so WillRetryTransfer returns
        /// them unchanged instead of RetryTransfer. All but ExternalFileLocked then end in Error
        /// state; ExternalFileLocked is kept as Uploading by SetUploadedFileState and left out of
        /// the error database by DoTransfer.
        /// </summary>
        private static readonly List<SfResult> NonRetryableFailureResults = new List<SfResult>
        {
            SfResult.NoCreateAccess,
            SfResult.AccessDenied,
            SfResult.Conflict,
            SfResult.CancelledByUser,
            SfResult.Forbidden,
            SfResult.ExternalFileLocked,
            SfResult.ParentMissing
        };

        /// <summary>
        /// Created on the first read of EquatableKeys and reused afterwards, so later changes to
        /// LocalPath or MeldaRixTargetFolderId are not reflected in the key.
        /// </summary>
        protected FileUploadEquatable _equatableKey;

        #endregion

        #region Properties

        public string LocalPath { get; set; }

        public string MeldaRixTargetFolderId { get; set; }

        public override TransferConfig DefaultOptimisticConfig()
        {
            return DefaultOptimisticConfig(Size, Zone);
        }

        /// <summary>
        /// Chooses threaded optimistic settings when the file is above 8 MB or the zone lacks
        /// standard upload, else a single-chunk config; a file of exactly 8 MB (8,388,608 bytes)
        /// still goes single-chunk because the test is strictly greater.
        /// </summary>
        protected static TransferConfig DefaultOptimisticConfig(long filesize, Zone zone)
        {
            if (filesize > OptimisticThreadedUploadThreshhold || !zone.SupportsStandardUpload)
            {
                return ThreadedUploadConfig.Optimistic;
            }

            return new FileUploadConfig();
        }

        public override TransferConfig DefaultPessimisticConfig()
        {
            return DefaultPessimisticConfig(Size, Zone);
        }

        /// <summary>
        /// Same choice with a 1 MB limit, so a 2 MB file goes threaded with the one-thread
        /// pessimistic parameters, and a zone without standard upload gets threaded settings at any
        /// size, even zero bytes.
        /// </summary>
        protected static TransferConfig DefaultPessimisticConfig(long filesize, Zone zone)
        {
            if (filesize > PessimisticThreadedUploadThreshhold || !zone.SupportsStandardUpload)
            {
                return ThreadedUploadConfig.Pessimistic;
            }

            return new FileUploadConfig();
        }

        public override ITransferBatch ToBatch()
        {
            return new UploadBatch(this);
        }

        #endregion

        /// <summary>
        /// Runs an upload only when IsUploadNeeded finds the local file differs from its prime
        /// record; a skipped upload counts as Success. A failed upload goes through
        /// WillRetryTransfer, which may turn it into RetryTransfer, and the final result sets the
        /// file state before DoTransfer receives it.
        /// </summary>
        protected override SfResult TransferInternal()
        {
            DirectoryEntry4 uploadedFile;

            var result = SfResult.Success;

            if (IsUploadNeeded())
            {
                // The as-cast also matches ThreadedUploadConfig, which derives from
                // FileUploadConfig; any other config type arrives as null and takes the
                // single-chunk path inside Upload.
                result = Upload(TransferConfig as FileUploadConfig, CancellationTokenSource.Token, out uploadedFile);

                if (result != SfResult.Success)
                {
                    result = WillRetryTransfer(result);
                }
            }
            
            SetUploadedFileState(result);
            return result;
        }

        /// <summary>
        /// Builds the API's upload options: threaded parameters are copied only for a
        /// ThreadedUploadConfig, so single-chunk and null configs get default UploadConfig values.
        /// </summary>
        private UploadConfig ApiUploadConfig(FileUploadConfig config)
        {
            var apiConfig = new UploadConfig
            {
                HttpClientFactory = null // we use this property in the plugins,
                                         // but since we don't have access to it - keep at default as well
            };

            var threadConfig = config as ThreadedUploadConfig;
            if (threadConfig != null)
            {
                apiConfig.ThreadedUploadParams = threadConfig.UploaderParameters;
            }

            return apiConfig;
        }

        /// <summary>
        /// Uploads file from file system to MeldaRix
        /// </summary>
        /// <param name="uploadConfig"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private SfResult Upload(FileUploadConfig uploadConfig, CancellationToken cancellationToken, out DirectoryEntry4 uploadedFile)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {

                // The state is set before the lock check, so a locked file is left showing
                // Uploading, which SetUploadedFileState keeps for ExternalFileLocked.
                SetFileState(SfFileState.Uploading);
                uploadedFile = null;

                var apiHelper = GetApiHelper();

                if (IsFileLocked(LocalPath))
                {
                    trace.Error("{0} File is in use. This file should be uploaded when file finally gets unlocked and updated.", this);
                    return SfResult.ExternalFileLocked;
                }

                long localLastWriteTimeUtcTicks;
                // uploadFromPath is a timestamped temp copy, or LocalPath itself when the copy or
                // timestamp step fails; the write ticks come from the source file and are later
                // stored in the prime databases.
                var uploadFromPath = TryCopyToTempFile(LocalPath, out localLastWriteTimeUtcTicks);
                FileUploadResult uploadResult = null;

                trace.Log(FunctionTraceLevel.Verbose, "{0} Uploading from path '{1}'", this, uploadFromPath);

                // A ThreadedUploadConfig sends in chunks with its parameters; anything else,
                // including a null config, sends as one chunk. uploadResult is assigned only
                // inside the lambda, and apiHelper's Success, Result and error fields are read
                // afterwards.
                apiHelper.Invoke(() =>
                {
                    if (uploadConfig is ThreadedUploadConfig)
                    {
                        uploadResult = apiHelper.API.SendFileThreaded(uploadFromPath, FileName, MeldaRixTargetFolderId,
                            GetFileUploadStatusHandler(), ApiUploadConfig(uploadConfig), cancellationToken);
                    }
                    else
                    {
                        uploadResult = apiHelper.API.SendFileSingleChunk(uploadFromPath, FileName, MeldaRixTargetFolderId,
                            GetFileUploadStatusHandler(), ApiUploadConfig(uploadConfig), cancellationToken);
                    }
                });

                // The temp copy is removed only when one was made, and before the result checks,
                // so it is cleaned up on failure and cancellation too.
                if (uploadFromPath != LocalPath)
                {
                    Queue.TempFileCleaner.CleanupTempFile(uploadFromPath);
                }

                // Failure checks run in order: a stopped job wins and gives
                // OperationEndBecauseDisconnect, then AccessDenied is reported as Conflict, then
                // the API's own result is returned.
                if (!apiHelper.Success || uploadResult == null || uploadResult.Error)
                {
                    if (IsJobStopped())
                    {
                        trace.Log("{0} Sync job paused or errored; skipping upload and requeueing", this);
                        return SfResult.OperationEndBecauseDisconnect;
                    }

                    if (apiHelper.Result == SfResult.AccessDenied)
                    {
                        trace.Log(FunctionTraceLevel.Verbose,
                            "[Conflict]: {0} File is checked out; mark with conflict error", this);
                        return SfResult.Conflict;
                    }

                    trace.Error("{0} Failed to upload, skipping", this);
                    trace.Error("{0} API result {1}. {2}", this, apiHelper.ErrorCode,
                        apiHelper.ErrorMessage);
                    // If apiHelper.Result is still Success, as when the call returned null or an
                    // Error result, UploadVerificationFailed is returned so the failure is not
                    // reported as success.
                    return apiHelper.Result != SfResult.Success ? apiHelper.Result : SfResult.UploadVerificationFailed;
                }

                // Cancellation is checked only after a successful send: the file already created
                // remotely is deleted, a failed delete is only logged, and CancelledByUser is
                // returned, which is non-retryable and leaves the file in Error state.
                if (apiHelper.Success && !String.IsNullOrEmpty(uploadResult?.Id) && cancellationToken.IsCancellationRequested)
                {
                    trace.Log("{0} Upload succeeded but local file was deleted; attempting to delete uploaded file", this);
                    apiHelper.Invoke(() => { apiHelper.API.DeleteFile(uploadResult.Id); }, true);
                    if (!apiHelper.Success)
                    {
                        trace.Error("{0} failed to delete file uploaded from cancelled upload {1}: {2}", this,
                            apiHelper.ErrorCode, apiHelper.ErrorMessage);
                    }

                    return SfResult.CancelledByUser;
                }

                // Verification either accepts the upload result's own metadata or looks the file
                // up in the target folder, producing the entry recorded below.
                SfResult verifyUploadResult = VerifyFileUpload(uploadResult, out uploadedFile);

                if (verifyUploadResult == SfResult.Success)
                {
                    // Prime databases are updated only after verification succeeds, with the
                    // source write time captured by TryCopyToTempFile.
                    Transfer.UpdateFolderAndGlobalPrimeDatabases(Queue.GetSyncEngineService(), LocalPath,
                        uploadedFile,
                        SFFileAction.ClientCreate, localLastWriteTimeUtcTicks);
                }

                return verifyUploadResult;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Success maps to OK unless the sync engine reports a checked-out state other than Local:
        /// LocalOnline gives DownloadCheckedOutOnline and any other such state
        /// DownloadCheckedOutOffline; if GetCicoState fails, OK is used. RetryTransfer and
        /// ExternalFileLocked stay Uploading; every other result becomes Error.
        /// </summary>
        private void SetUploadedFileState(SfResult uploadResult)
        {
            if (uploadResult == SfResult.Success)
            {
                SFCheckedOutState checkedOutState;
                if (Queue.GetSyncEngineService().GetCicoState(LocalPath, out checkedOutState) == SfResult.Success &&
                    checkedOutState != SFCheckedOutState.Local)
                {
                    SetFileState(checkedOutState == SFCheckedOutState.LocalOnline ? SfFileState.DownloadCheckedOutOnline : SfFileState.DownloadCheckedOutOffline);
                }
                else
                {
                    SetFileState(SfFileState.OK);
                }
            }
            else if (uploadResult == SfResult.RetryTransfer || uploadResult == SfResult.ExternalFileLocked)
            {
                SetFileState(SfFileState.Uploading);
            }
            else
            {
                SetFileState(SfFileState.Error);
            }
        }
        /// <summary>
        /// Wraps the per-path status handler's Invoke as the StatusHandler delegate that both send
        /// calls take.
        /// </summary>
        private StatusHandler GetFileUploadStatusHandler()
        {
            return GetFileTransferStatusHandler(LocalPath).Invoke;
        }

        /// <summary>
        /// Finds uploaded file in parent's children on MeldaRix server
        /// </summary>
        /// <param name="uploadResult"></param>
        /// <param name="sfFile"></param>
        /// <returns></returns>
        private SfResult VerifyFileUpload(FileUploadResult uploadResult, out DirectoryEntry4 sfFile)
        {
            // Without a ZK proxy URI the upload result is accepted if its file name matches
            // FileName exactly; the ordinal comparison means a name differing only in case, e.g.
            // Report.docx against report.docx, fails with UploadVerificationFailed.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            
            try
            {
                if (string.IsNullOrEmpty(GetJob().ZkProxyUri))
                {
                    if (string.Equals(FileName, uploadResult.FileName, StringComparison.Ordinal))
                    {
                        sfFile = uploadResult.ToDirectoryEntry();
                        return SfResult.Success;
                    }

                    sfFile = null;
                    return SfResult.UploadVerificationFailed;
                }
                else
                {
                    // For ZK proxied zones, the FInish call doesn't return the file info, so we need to find the file in the parent's children list
                    return FindFileInSfParent(out sfFile);
                }
            }
            finally
            {                
                trace.Exit();
            }
        }

        /// <summary>
        /// Lists the target folder, keeps entries whose Type is File in any case, and returns the
        /// first whose FileName equals this transfer's name by case-sensitive ==. A failed listing
        /// returns the API result with sfFile null; no match returns UploadVerificationFailed after
        /// logging the folder's file names.
        /// </summary>
        private SfResult FindFileInSfParent(out DirectoryEntry4 sfFile)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var apiHelper = GetApiHelper();
                sfFile = null;
                DirectoryEntry4[] filesInSfParent = null;

                apiHelper.Invoke(() =>
                {
                    trace.Log(FunctionTraceLevel.Verbose, "{0} Getting parent directory", this);
                    filesInSfParent =
                        apiHelper.API.GetDirectory(MeldaRixTargetFolderId, false, false)
                            .Where(de => de.Type.Equals("File", StringComparison.OrdinalIgnoreCase))
                            .ToArray();
                }, true);

                if (!apiHelper.Success)
                {
                    trace.Error(
                        "{0} Failed to parent information from MeldaRix. Setting local file to error state and retrying later.",
                        this);
                    return apiHelper.Result;
                }

                sfFile = filesInSfParent.FirstOrDefault(de => de.FileName == FileName);
                if (sfFile != null) return SfResult.Success;
                
                trace.Error(
                    "{0} File was uploaded successfully but not found in MeldaRix. Setting local file to error state and retrying later.",
                    this);
                trace.Log(FunctionTraceLevel.Debug2,
                    "{0} The following files are currently present in MeldaRix parent folder:", this);
                // An empty folder is logged at Error level, while the names of files present go
                // out at Debug2.
                if (filesInSfParent.Length > 0)
                {
                    foreach (var file in filesInSfParent)
                    {
                        trace.Log(FunctionTraceLevel.Debug2, "  {0}", file.FileName);
                    }
                }
                else
                {
                    trace.Error("  (No files are currently present)");
                }

                return SfResult.UploadVerificationFailed;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Copy file to temp directory.
        /// This copy operation is to avoid constant uploading of a file that is actively being written to
        /// </summary>
        /// <param name="sourceFilePath"></param>
        /// <param name="localLastWriteTimeUtcTicks">UTC ticks of when the file source file was last written</param>
        /// <returns></returns>
        private static string TryCopyToTempFile(string sourceFilePath, out long localLastWriteTimeUtcTicks)
        {
            // Copies the source to a generated temp path and gives the copy the source's write and
            // creation times. Every failure, whether in the copy, the attribute change or the
            // timestamp step, returns sourceFilePath instead, which Upload reads as no copy to
            // clean up.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            localLastWriteTimeUtcTicks = 0;
            string tempPath = "";

            try
            {
                tempPath = GenerateTempPath();
                trace.Log(FunctionTraceLevel.Verbose, "Copying '{0}' to '{1}'", sourceFilePath, tempPath);
                // Overwrite is true, so an existing file at the generated path is replaced instead
                // of throwing.
                File.Copy(sourceFilePath, tempPath, true);

                FileAttributes attr = File.GetAttributes(tempPath);

                // Only the copy's read-only bit is cleared; the source's attributes are untouched.
                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    trace.Log(FunctionTraceLevel.Verbose, "Clearing readonly attribute from '{0}'", tempPath);
                    File.SetAttributes(tempPath, attr & ~FileAttributes.ReadOnly);
                }

                IAttributeManager attributeManager = AttributeManagerFactory.CreateAttributeManager();
                
                //Get timestamps from source file so we can set the correct timestamps to Temp one
                localLastWriteTimeUtcTicks = attributeManager.GetLastWriteTimeUtc(sourceFilePath);
                long localCreationTimeUtcTicks = attributeManager.GetCreationTimeUtc(sourceFilePath);

                // When the timestamps cannot be applied, the source path is returned and the
                // upload reads the original file.
                if (SFSUtils.SetFileTimeStamps(tempPath, localLastWriteTimeUtcTicks, localCreationTimeUtcTicks))
                {
                    return tempPath;
                }

                trace.Error(
                    String.Format("Failed to set timeStamps for temp file. Using original file to upload: '{0}'",
                        sourceFilePath));
                return sourceFilePath;
            }
            catch (Exception ex)
            {
                trace.Error(
                    String.Format(
                        "Failed to create temp file '{0}' to upload. Using original file to upload: '{1}'", tempPath,
                        sourceFilePath));
                trace.Except(ex);
                return sourceFilePath;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Retrying an upload requeues this same object, so its retry schedule and RetryCount carry
        /// over.
        /// </summary>
        public override IList<SingleFileTransfer> ToRetry()
        {
            return new List<SingleFileTransfer>(1) { this };
        }

        /// <summary>
        /// Exception path: no retry for a listed exception type or when the local file is gone;
        /// File.Exists also returns false when the path cannot be checked.
        /// </summary>
        public override bool ShouldRequeueFailedTransfer(Exception exception)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug2);
            try
            {
                var exceptionType = exception.GetType();
                if (NonRetryableExceptionTypes.Contains(exceptionType))
                {
                    trace.Log(FunctionTraceLevel.Verbose,
                        $"{this} skipping retry due to non-retryable exception {exceptionType.Name}");
                    return false;
                }

                if (!File.Exists(LocalPath))
                {
                    trace.Log(FunctionTraceLevel.Verbose, $"{this} Skipping file retry (file no longer exists)");
                    return false;
                }

                return true;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Result path used by WillRetryTransfer: the non-retryable list is checked first, then the
        /// file's existence, so a Forbidden result is refused even when the file is present.
        /// </summary>
        public override bool ShouldRequeueFailedTransfer(SfResult failureReason)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug2);
            try
            {
                if (NonRetryableFailureResults.Contains(failureReason))
                {
                    trace.Log(FunctionTraceLevel.Verbose,
                        $"{this} skipping retry due to non-retryable failure {failureReason}");
                    return false;
                }

                if (!File.Exists(LocalPath))
                {
                    trace.Log(FunctionTraceLevel.Verbose, $"{this} Skipping file retry (file no longer exists)");
                    return false;
                }

                return true;
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Uploads never defer retries, so the ShouldRequeueLater test in WillRetryTransfer always
        /// passes for them.
        /// </summary>
        public override bool ShouldRequeueLater(SfResult failureReason)
        {
            return false;
        }

        /// <summary>
        /// Treats any failure to open the file for reading with read/write sharing as locked; since
        /// every exception is caught, a missing or inaccessible path also returns true.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            try
            {
                using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return false;
                }
            }
            catch
            {
                return true;
            }
        }

        #region Private

        /// <summary>
        /// Compares the local file with its prime record, cheapest checks first: no record, a
        /// different size or a write time off by 2 ms or more means upload; only when these match
        /// is the file hashed.
        /// </summary>
        private bool IsUploadNeeded()
        {
            SFPrimeFile sfPrimeFile = GetJob().PrimeStorage.Select<SFPrimeFile>(LocalPath);

            if (sfPrimeFile == null) return true;

            var fileInfo = new FileInfo(LocalPath);

            if (fileInfo.Length != sfPrimeFile.FileSizeBytes) return true;
            
            // Ticks are 100 ns, so 20000 is 2 ms: a difference of 15000 ticks (1.5 ms) falls
            // through to the hash check, while 25000 ticks triggers an upload.
            if (Math.Abs(fileInfo.LastWriteTimeUtc.Ticks - sfPrimeFile.LocalDateUtcTicks) >= 20000) return true;

            try
            {
                // An empty file skips hashing and reuses the stored hash, so with equal size and
                // time it is never reuploaded; the comparison ignores case.
                var calculatedHash = fileInfo.Length > 0 ? CalculateLocalFileHash() : sfPrimeFile.Hash;
                return !String.Equals(calculatedHash, sfPrimeFile.Hash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any exception while hashing makes the upload go ahead.
                return true;
            }
        }

        /// <summary>
        /// MD5 over the file's contents, computed only for non-empty files.
        /// </summary>
        private string CalculateLocalFileHash()
        {
            var hashGenerator = new MD5HashGenerator(new FileStreamWrapper());
            return hashGenerator.GetStringFromFile(LocalPath);
        }

        #endregion

        /// <summary>
        /// Always yields exactly one key, which SingleFileTransfer.EquatableKey relies on through
        /// Single(); the list is new per call but the key object is shared.
        /// </summary>
        public override IEnumerable<TransferEquatable> EquatableKeys
        {
            get
            {
                if (_equatableKey == null)
                {
                    _equatableKey = new FileUploadEquatable(this);
                }

                return new List<TransferEquatable>(1) { _equatableKey };
            }
        }

        protected override SyncJob GetJob()
        {
            return Transfer.GetJob(Queue.GetSyncEngineService(), LocalPath);
        }

        public override void AddErrorToGlobalPrimeDatabase(SfResult failureReason)
        {
            Transfer.AddErrorToGlobalPrimeDatabase(
                Queue.GetSyncEngineService(),
                LocalPath,
                SFFileAction.ClientCreate,
                failureReason);
        }

        public override void AddErrorToGlobalPrimeDatabase(Exception exception)
        {
            Transfer.AddErrorToGlobalPrimeDatabase(
                Queue.GetSyncEngineService(),
                LocalPath,
                exception);
        }

        public override void ReportTransferStarting()
        {
            ReportTransferStarting(LocalPath);
        }

        public override void ReportTransferCompleted()
        {
            ReportTransferCompleted(LocalPath, Size);
        }

        public override void ReportTransferFailed()
        {
            ReportTransferFailed(LocalPath, Size);
        }

        public override void UndoProgress()
        {
            UndoProgress(LocalPath, Size);
        }

        public override void DeleteFromPrimeGlobalDataBase()
        {
            SFSUtils.RemoveFromGlobalPrime(Queue.GetSyncEngineService(), LocalPath);
        }

        public override void SetFileState(SfFileState state)
        {
            Transfer.SetFileState(Queue.GetSyncEngineService(), LocalPath, state);
        }

        public override TelemetryEvent SuccessTelemetry(TimeSpan elapsed)
        {
            var transferEvent = new TransferSucceededEvent();
            transferEvent.TransferType = TelemetryType();
            transferEvent.FileSize = Size;
            transferEvent.TimeTaken = elapsed;
            return transferEvent;
        }

        /// <summary>
        /// Gets corresponding telemetry transfer type according to its number of concurrent requests
        /// </summary>
        /// <returns></returns>
        private TransferType TelemetryType()
        {
            // Only the concurrency count decides: FileUploadConfig (1) and the pessimistic
            // threaded config (1 thread) report Normal, the optimistic threaded config (4 threads)
            // reports Threaded.
            if (TransferConfig.MaxConcurrentRequests <= 1)
            {
                return TransferType.Normal;
            }

            return TransferType.Threaded;
        }

        public override TelemetryEvent FailureTelemetry(string failureReason)
        {
            var transferEvent = new TransferFailedEvent();
            transferEvent.TransferType = TelemetryType();
            transferEvent.FileSize = Size;
            transferEvent.FailureReason = failureReason;
            return transferEvent;
        }

        public override string ToString()
        {
            return string.Format("[Upload: {0} --> {1} ({2}) ]", LocalPath, MeldaRixTargetFolderId,
                Size.ToFileSizeString());
        }

        #region Nested classes

        /// <summary>
        /// Identity of an upload for equality: two uploads match when their local paths and target
        /// folder ids compare equal under Transfer's helpers.
        /// </summary>
        protected class FileUploadEquatable : TransferEquatable
        {
            private readonly string _localPath;
            private readonly string _targetFolderId;
            private readonly int _hash;

            public FileUploadEquatable(FileUpload upload)
            {
                _localPath = upload.LocalPath;
                _targetFolderId = upload.MeldaRixTargetFolderId;
                // The hash is built from the raw strings, while Equals uses
                // Transfer.LocalPathsEqual and Transfer.MeldaRixIdsEqual.
                _hash = string.Format("upload{0}{1}", _localPath, _targetFolderId).GetHashCode();
            }

            private bool Equals(FileUploadEquatable other)
            {
                return Transfer.LocalPathsEqual(_localPath, other._localPath) &&
                       Transfer.MeldaRixIdsEqual(_targetFolderId, other._targetFolderId);
            }

            public override bool Equals(TransferEquatable other)
            {
                // Keys of any other TransferEquatable type never equal an upload key, even with
                // the same path.
                return other is FileUploadEquatable && Equals(other as FileUploadEquatable);
            }

            public override bool Equals(object obj)
            {
                return obj is FileUploadEquatable && Equals(obj as FileUploadEquatable);
            }

            public override int GetHashCode()
            {
                return _hash;
            }
        }
        #endregion
    }
}
