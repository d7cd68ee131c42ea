/*
 * Downloads one cloud file to a local path. TransferInternal checks free disk space, downloads
 * through the V3 API into a temp file, checks the file's length against Size and moves it over the
 * target, first deleting the old local file if a remote rename is detected. The outcome then sets
 * the file's sync state and, on success, updates the folder and global prime databases. Static
 * result and exception lists decide whether a failed transfer is requeued now, later or not at
 * all. The config methods choose single- or multi-request downloads from size and zone.
 * LocalTargetFilePath is state shared by every step, and a detected rename rewrites it
 * mid-transfer, so later steps and reports use the new name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Obrotro.MeldaRix.Services;
using Obrotro.MeldaRix.GarsaVan.Extensions;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using SyncCommon.Events.Models.Telemetry;


namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    internal class FileDownload : SingleFileTransfer
    {
        private const int KB = 1024;
        private const int MB = 1048576;

        /// <summary>
        /// Only files strictly larger than this (20 MB, 20,971,520 bytes) get the threaded
        /// optimistic config.
        /// </summary>
        private const int OptimisticThreadedDownloadThreshhold = 20 * MB;

        /// <summary>
        /// List.Contains compares the exact runtime Type, so a subclass of a listed exception still
        /// counts as retryable.
        /// </summary>
        private static readonly List<Type> NonRetryableExceptionTypes = new List<Type>
        {
            typeof(PathTooLongException)
        };

        /// <summary>
        /// ShouldRequeueFailedTransfer answers false for these results and requeues every other
        /// SfResult.
        /// </summary>
        private static readonly List<SfResult> NonRetryableFailureResults = new List<SfResult>
        {
            SfResult.FailFileDownloadRestricted,
            SfResult.FailStorageCredentialsMissingOrCorrupted,
            SfResult.FailOperationCancelled,
            SfResult.FailFileTooLarge,
            SfResult.FailDownloadedFileDeleted,
            SfResult.FailDownloadNotFound
        };

        /// <summary>
        /// ShouldRequeueLater asks for a delayed requeue for these results; FailDownloadCreateFile
        /// is what CopyDownloadedTempFileToTarget returns for any exception other than disk-full.
        /// </summary>
        private static readonly List<SfResult> DelayRequeueFailureResults = new List<SfResult>
        {
            SfResult.FailFileSystemError,
            SfResult.FailDownloadCreateFile
        };

        /// <summary>
        /// Built lazily on the first read of EquatableKeys and then reused, so it keeps the parent
        /// folder and stream seen at that time.
        /// </summary>
        protected FileDownloadEquatable _equatableKey;

        public string MeldaRixId { get; set; }
        public string LocalTargetFilePath { get; set; }
        public DirectoryEntry4 RemoteSourceFile { get; set; }

        /// <summary>
        /// Looks up the job by the current LocalTargetFilePath, which a detected rename may already
        /// have changed.
        /// </summary>
        protected override SyncJob GetJob()
        {
            return Transfer.GetJob(Queue.GetSyncEngineService(), LocalTargetFilePath);
        }

        public override TransferConfig DefaultOptimisticConfig()
        {
            return DefaultOptimisticConfig(Size, Zone);
        }

        /// <summary>
        /// Example: a 25 MB file in a zone that supports range requests gets three concurrent
        /// requests. A 20 MB file, or any file in a zone without range support, gets the
        /// single-request config.
        /// </summary>
        private static TransferConfig DefaultOptimisticConfig(long filesize, Zone zone)
        {
            if (zone.ZoneSupportsRangeRequest && filesize > OptimisticThreadedDownloadThreshhold)
            {
                return ThreadedDownloadConfig.Optimistic;
            }
            else
            {
                return new FileDownloadConfig();
            }
        }

        public override TransferConfig DefaultPessimisticConfig()
        {
            return new FileDownloadConfig();
        }

        public override string ToString()
        {
            return string.Format("[Download: {0} --> {1} ({2}) ]", MeldaRixId, LocalTargetFilePath, Size.ToFileSizeString());
        }

        /// <summary>
        /// Each read returns a new one-element list around the same cached key.
        /// </summary>
        public override IEnumerable<TransferEquatable> EquatableKeys
        {
            get
            {
                if (_equatableKey == null)
                    _equatableKey = new FileDownloadEquatable(this);
                return new List<TransferEquatable>(1) { _equatableKey };
            }
        }

        /// <summary>
        /// From the third attempt (RetryCount of 2 or more), or when the file name fails the ASCII
        /// check, the download goes into a DownloadSingleBatch instead of a DownloadBatch.
        /// </summary>
        public override ITransferBatch ToBatch()
        {
            if (RetryCount >= 2 || !SFSUtils.IsAscii(FileName))
            {
                return new DownloadSingleBatch(this);
            }
            else
            {
                return new DownloadBatch(this);
            }
        }

        public override IList<SingleFileTransfer> ToRetry()
        {
            return new List<SingleFileTransfer> { this };
        }


        /// <summary>
        /// Any exception whose exact type is not listed leads to a requeue; the audit log records
        /// why a retry is skipped.
        /// </summary>
        public override bool ShouldRequeueFailedTransfer(Exception exception)
        {
            var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Diagnostic);
            try
            {
                var exceptionType = exception.GetType();
                if (NonRetryableExceptionTypes.Contains(exceptionType))
                {
                    log.Log(FunctionTraceLevel.Audit, $"{this} skipping retry due to non-retryable exception {exceptionType.Name}");
                    return false;
                }
                return true;
            }
            finally
            {
                log.Exit();
            }
        }

        public override bool ShouldRequeueFailedTransfer(SfResult failureReason)
        {
            var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Diagnostic);
            try
            {
                if (NonRetryableFailureResults.Contains(failureReason))
                {
                    log.Log(FunctionTraceLevel.Audit, $"{this} skipping retry due to non-retryable failure {failureReason}");
                    return false;
                }
                return true;
            }
            finally
            {
                log.Exit();
            }
        }

        /// <summary>
        /// Works alongside ShouldRequeueFailedTransfer: the results listed here are not
        /// non-retryable, so that method still returns true for them, and this answer adds that the
        /// requeue should wait.
        /// </summary>
        public override bool ShouldRequeueLater(SfResult failureReason)
        {
            var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Diagnostic);
            try
            {
                if (DelayRequeueFailureResults.Contains(failureReason))
                {
                    log.Log(FunctionTraceLevel.Audit, $"{this} retry later due to failure {failureReason}");
                    return true;
                }
                return false;
            }
            finally
            {
                log.Exit();
            }
        }

        /// <summary>
        /// On failure the result passes through WillRetryTransfer before SetDownloadedFileState
        /// runs, so the state written matches the result returned. downloadedFile is set only on
        /// the fully successful path.
        /// </summary>
        protected override SfResult TransferInternal()
        {
            FileInfo downloadedFile;
            var result = Download(out downloadedFile);
            if (result != SfResult.Success)
            {
                result = WillRetryTransfer(result);
            }
            SetDownloadedFileState(result, downloadedFile);
            return result;
        }

		/// <summary>
		/// Each step stops at its first failure: free-space check, API download into the temp file,
		/// size check, rename check, then the move onto the target. The finally block hands the
		/// temp path to the cleaner whatever the outcome, including an exception.
		/// </summary>
		private SfResult Download(out FileInfo downloadedFile)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			var downloadTempFilePath = "";
			downloadedFile = null;
			try
			{
				downloadTempFilePath = Transfer.GenerateTempPath();
				// Runs before any bytes are fetched, so a lack of disk space fails early as
				// FailFileTooLarge, which is non-retryable.
				if (IsFileTooLarge(downloadTempFilePath))
				{
					return SfResult.FailFileTooLarge;
				}
				var downloadToTempPathResult = DownloadToTempPath(downloadTempFilePath);
				if (downloadToTempPathResult != SfResult.Success)
				{
					return downloadToTempPathResult;
				}

				// A length mismatch becomes FailFileSize, which is in neither list and so is
				// requeued without delay.
				if (!VerifyDownload(downloadTempFilePath))
				{
					return SfResult.FailFileSize;
				}

				string oldFileName;
				// A true return has already pointed LocalTargetFilePath at the new name, so the
				// delete-and-replace writes the new file rather than the old one.
				if (RemoteFileRenamed(out oldFileName))
				{
					return DeleteFileWithOldNameAndAddFileWithNewName(oldFileName, downloadTempFilePath, out downloadedFile);
				}

				return ReplaceLocalFile(downloadTempFilePath, out downloadedFile);

			}
			finally
			{
				Queue.TempFileCleaner.CleanupTempFile(downloadTempFilePath);
				log.Exit();
			}
		}

		/// <summary>
		/// The old path takes the directory of LocalTargetFilePath, and a rename keeps that
		/// directory, so old and new files share a folder. The old path stays marked under
		/// construction while it is deleted and while the new file is moved in, with the target
		/// path marked inside that scope.
		/// </summary>
		private SfResult DeleteFileWithOldNameAndAddFileWithNewName(string oldFileName,
			string tempFilePath,
			out FileInfo downloadedFile)
		{
			var oldFilePath = Path.Combine(Path.GetDirectoryName(LocalTargetFilePath), oldFileName);
			using (Queue.EnterUnderConstruction(oldFilePath))
			{
				DeleteLocalFile(oldFilePath);
				return ReplaceLocalFile(tempFilePath, out downloadedFile);
			}
		}

		/// <summary>
		/// Marks the target under construction for the whole move, timestamp update and database
		/// update.
		/// </summary>
		private SfResult ReplaceLocalFile(string tempFilePath, out FileInfo downloadedFile)
		{
			using (Queue.EnterUnderConstruction(LocalTargetFilePath))
			{
				return CopyDownloadedTempFileToTarget(tempFilePath, out downloadedFile);
			}
		}

		/// <summary>
		/// Only RestV3Helper is supported; any other helper type throws, which reaches the caller
		/// as an exception rather than an SfResult.
		/// </summary>
		private SfResult DownloadToTempPath(string tempFilePath)
		{
			var api = GetApiHelper();
			if (api is RestV3Helper)
			{
				return DownloadV3(tempFilePath, api as RestV3Helper);
			}
			else
			{
				throw new Exception("Unknown ApiHelper " + api.GetType().Name);
			}
		}

		/// <summary>
		/// oldFileName always receives the target's current name, or an empty string if the check
		/// throws. Example: target C:\Docs\a.txt with a prime entry for the same stream named b.txt
		/// returns true with oldFileName a.txt, and the target becomes C:\Docs\b.txt. An exception
		/// is logged and treated as no rename, so the download can still complete.
		/// </summary>
		private bool RemoteFileRenamed(out string oldFileName)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Diagnostic);
			try
			{
				oldFileName = Path.GetFileName(LocalTargetFilePath);
				// The prime entry is matched by stream ID or by MeldaRix ID. Whichever matches
				// first supplies the current name, and null means there is no matching entry.
				var newFileName = GetPrimeStorage()
					.SelectChildren(Path.GetDirectoryName(LocalTargetFilePath))
					.Where(pf => pf is SFPrimeFile)
					.Cast<SFPrimeFile>()
					.FirstOrDefault(pf => Transfer.MeldaRixIdsEqual(pf.StreamId, RemoteSourceFile.StreamId) ||
										  Transfer.MeldaRixIdsEqual(pf.ID, MeldaRixId))?.FileName;
				// There is no rename when either name is missing or the two compare equal under
				// the local file-name rule.
				if (string.IsNullOrEmpty(oldFileName) || string.IsNullOrEmpty(newFileName) ||
					SFSUtils.LocalFileNamesEqual(oldFileName, newFileName))
				{
					log.Log(FunctionTraceLevel.Diagnostic, $"{this} not renamed");
					return false;
				}

				log.Log(FunctionTraceLevel.Audit, $"{this} rename detected: {oldFileName} -> {newFileName}");
				// Both the target path and the remote entry's name change here, so every report,
				// state and database update after this point uses the new name.
				LocalTargetFilePath = Path.Combine(Path.GetDirectoryName(LocalTargetFilePath), newFileName);
				RemoteSourceFile.FileName = newFileName;
				return true;
			}
			catch (Exception e)
			{
				log.Error($"{this} exception when checking for file rename; continuing download)");
				log.Except(e);
				oldFileName = "";
				return false;
			}
			finally
			{
				log.Exit();
			}
		}

		/// <summary>
		/// On success, whether the remote file has a lock owner decides between Online and the two
		/// checked-out states, and only a locked file also records its checkout in the global prime
		/// database. On failure, two specific results get their own error states and every other
		/// result gets ErrorDownloadFailed. Exceptions are logged and swallowed, so a failed state
		/// update never fails the transfer.
		/// </summary>
		public void SetDownloadedFileState(SfResult downloadResult, FileInfo downloadedFile)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			try
			{
				if (downloadResult == SfResult.Success)
				{
					var lockOwnerId = RemoteSourceFile.FileLockDetails?.FileLockOwnerID;
					if (string.IsNullOrEmpty(lockOwnerId))
					{
						SetFileState(SfFileState.Online);
					}
					else
					{
						var isOwnedFile = Transfer.IsCurrentMeldaRixUser(lockOwnerId);
						SetFileState(isOwnedFile ? SfFileState.CheckedOutToMe : SfFileState.CheckedOutToOther);
						// The expiration falls back to DateTime.MinValue when the lock details
						// give none.
						Transfer.UpdateGlobalPrimeWithCheckOutState(Queue.GetSyncEngineService(),
							downloadedFile.FullName,
							isOwnedFile,
							RemoteSourceFile.FileLockDetails?.ExpirationUtcDateTime ?? DateTime.MinValue,
							RemoteSourceFile.FileLockDetails?.FileLockId);
					}
				}
				else
				{
					if (downloadResult == SfResult.FailFileDownloadDeletedInCloud)
						SetFileState(SfFileState.ErrorFileMissingInCloudStorage);
					else if (downloadResult == SfResult.FailFileDownloadRestricted)
						SetFileState(SfFileState.ErrorRestrictedOrViewOnlyFile);
					else
						SetFileState(SfFileState.ErrorDownloadFailed);
				}
			}
			catch (Exception e)
			{
				log.Error("Exception thrown when setting check out state for {0}", RemoteSourceFile.ID);
				log.Except(e);
			}
			finally
			{
				log.Exit();
			}
		}

		/// <summary>
		/// Requires the target's parent folder to still exist; if it is gone the result is
		/// FailDownloadedFileDeleted, which is non-retryable. A failed move returns the move's own
		/// result, and a failed timestamp update returns FailFileTimeStamps; in both cases
		/// downloadedFile stays null.
		/// </summary>
		private SfResult CopyDownloadedTempFileToTarget(string downloadedTempFilePath, out FileInfo downloadedFile)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			downloadedFile = null;
			try
			{
				if (Directory.Exists(Path.GetDirectoryName(LocalTargetFilePath)))
				{
					log.Log(FunctionTraceLevel.Audit,
							$"{this} Move file from temp '{downloadedTempFilePath}' to destination '{LocalTargetFilePath}', replace if exists");
					var moveResult = SFSUtils.MoveFileReplaceIfExists(downloadedTempFilePath, LocalTargetFilePath);
					if (moveResult != SfResult.Success)
					{
						log.Error($"{this} Unable to replace existing file, Error: {moveResult}");
						return moveResult;
					}

					var createdDate = SFSUtils.GetCreatedDate(RemoteSourceFile);
					var modifiedDate = SFSUtils.GetModifiedDate(RemoteSourceFile);

					// Database records are updated only after timestamps are set, with the file's
					// write time as it then stands (the cloud's only when the policy sets it).
					if (SFSUtils.SetFileTimeStamps(LocalTargetFilePath, modifiedDate.Ticks, createdDate.Ticks))
					{
						downloadedFile = new FileInfo(LocalTargetFilePath);
						// update folder and global PrimeDb
						UpdateFolderAndGlobalPrimeDatabases(LocalTargetFilePath, downloadedFile.LastWriteTimeUtc.Ticks);

						// return success response
						return SfResult.Success;
					}
					else
					{
						return SfResult.FailFileTimeStamps;
					}

				}
				else
				{
					log.Error("{0} The directory no longer exists. Downloaded file will be deleted.", this);
					return SfResult.FailDownloadedFileDeleted;
				}
			}
			catch (Exception e)
			{
				// A disk-full exception maps to FailFileTooLarge, with no retry. Any other
				// exception becomes FailDownloadCreateFile, which ShouldRequeueLater delays.
				if (IsDiskFullException(e))
				{
					log.Error("{0} There is not enough space on the disk - aborting download", this);
					return SfResult.FailFileTooLarge;
				}
				log.Error("{0} Error overwriting file - aborting download (will queue for retry later)", this);
				log.Except(e);
				return SfResult.FailDownloadCreateFile;
			}
			finally
			{
				log.Exit();
			}
		}

		/// <summary>
		/// Compares the temp file's byte length with Size exactly; any difference, or an error
		/// reading the file info, returns false.
		/// </summary>
		private bool VerifyDownload(string tempFilePath)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			try
			{
				var localDownload = new FileInfo(tempFilePath);

				var matched = localDownload.Length == Size;
				if (!matched)
				{
					log.Error(
						"{0} Verification failed; localSize = {1}, cloudSize = {2}.  (will queue download for retry later)",
						this, localDownload.Length, Size);
				}

				return matched;
			}
			catch (Exception e)
			{
				log.Error("Failed to get downloaded file info.");
				log.Except(e);
				return false;

			}
			finally
			{
				log.Exit();
			}
		}


		/// <summary>
		/// Progress is reported against LocalTargetFilePath as it stands when the download starts.
		/// </summary>
		private Action<long, long> GetDownloadStatusHandler()
		{
			return GetFileTransferStatusHandler(LocalTargetFilePath);
		}

		/// <summary>
		/// Runs the API download through the helper and reads the outcome from v3Helper.Success and
		/// Result afterwards. The chosen config's MaxConcurrentRequests sets how many parallel
		/// requests the API call may use.
		/// </summary>
		private SfResult DownloadV3(string downloadToPath, RestV3Helper v3Helper)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			try
			{
				var downloaded = false;
				v3Helper.Invoke(() =>
				{
					downloaded = v3Helper.API.Download(
					   MeldaRixId, Size, TransferConfig.MaxConcurrentRequests,
					   downloadToPath,
					   GetDownloadStatusHandler().Invoke,
					   CancellationTokenSource.Token);
				}, false);

				if (!v3Helper.Success)
				{
					var logText = new StringBuilder();
					var result = v3Helper.Result;
					// Disk-full is checked before cancellation, so a disk-full error during a
					// cancelled download still reports FailFileTooLarge. Otherwise cancellation
					// maps to FailDownloadedFileDeleted; both results are non-retryable.
					if (v3Helper.InnerException != null && IsDiskFullException(v3Helper.InnerException))
					{
						result = SfResult.FailFileTooLarge;
					}
					else if (CancellationTokenSource.IsCancellationRequested)
					{
						result = SfResult.FailDownloadedFileDeleted;
					}

					logText.Append($"{this} Failed to Download - aborting ");
					// The switch only chooses log text; the result returned is the one mapped
					// above.
					switch (result)
					{
						case SfResult.FailFileDownloadRestricted:
							logText.Append("(DLP restricted or view-only file - will not retry download)");
							break;
						case SfResult.FailFileTooLarge:
							logText.Append("(File too large - will not retry download)");
							break;
						case SfResult.FailDownloadedFileDeleted:
							logText.Append("(Download Operation has been cancelled)");
							break;
						default:
							logText.Append("(will queue for retry later)");
							break;
					}
					log.Error(logText.ToString());
					log.Error($"v3 result {v3Helper.ErrorCode}. {v3Helper.ErrorMessage}");
					return result;
				}
				return SfResult.Success;
			}
			finally
			{
				log.Exit();
			}
		}

		public override void SetFileState(SfFileState state)
		{
			Transfer.SetFileState(Queue.GetSyncEngineService(), LocalTargetFilePath, state);
		}

		/// <summary>
		/// Records the file as downloaded in both the folder and global prime databases, using
		/// RemoteSourceFile's metadata and the given local write time.
		/// </summary>
		public void UpdateFolderAndGlobalPrimeDatabases(string fileOrFolderLocalPath, long localLastWriteTimeUtcTicks)
		{
			Transfer.UpdateFolderAndGlobalPrimeDatabases(Queue.GetSyncEngineService(),
														 fileOrFolderLocalPath,
														 RemoteSourceFile,
														 SFFileAction.FileDownloaded, localLastWriteTimeUtcTicks);
		}

		public override void AddErrorToGlobalPrimeDatabase(SfResult failureReason)
		{
			if (failureReason == SfResult.FailOperationCancelled)
				return; // Do not add this file to the error table.

			Transfer.AddErrorToGlobalPrimeDatabase(Queue.GetSyncEngineService(),
				LocalTargetFilePath,
				SFFileAction.FileDownloaded,
				failureReason);
		}

		public override void AddErrorToGlobalPrimeDatabase(Exception exception)
		{
			Transfer.AddErrorToGlobalPrimeDatabase(Queue.GetSyncEngineService(),
				LocalTargetFilePath,
				exception);
		}

		public override void ReportTransferStarting()
		{
			ReportTransferStarting(LocalTargetFilePath);
		}

		public override void ReportTransferCompleted()
		{
			ReportTransferCompleted(LocalTargetFilePath, Size);
		}

		public override void ReportTransferFailed()
		{
			ReportTransferFailed(LocalTargetFilePath, Size);
		}

		public override void UndoProgress()
		{
			UndoProgress(LocalTargetFilePath, Size);
		}

		public override void DeleteFromPrimeGlobalDataBase()
		{
			SFSUtils.RemoveFromGlobalPrime(Queue.GetSyncEngineService(), LocalTargetFilePath);
		}

		/// <summary>
		/// Checks every ready drive except the one named "/" and returns true as soon as any drive
		/// lacks space. Drives that are not ready are skipped, so they never block the download.
		/// </summary>
		private bool IsFileTooLarge(string temporaryPath)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Diagnostic);
			log.Log(
				"{0} Checking to make sure there is at least {1} bytes for the temporary file: {2} and at least as much for the target file: {3}",
				this, Size, temporaryPath, LocalTargetFilePath);
			try
			{
				foreach (var driveInfo in DriveInfo.GetDrives().Where(driveInfo => driveInfo.IsReady))
				{
					if (driveInfo.Name.Equals("/"))
						continue;
					if (IsFileTooLarge(driveInfo, temporaryPath))
						return true;
				}
				log.Log($"{this} The file is not too large (or the disk info was not ready)");
				return false;
			}
			finally
			{
				log.Exit();
			}
		}

		/// <summary>
		/// When the temp and target paths both start with this drive's normalized name, the drive
		/// must hold twice Size; when only one does, Size is enough. Example: a 10 MB file with
		/// both paths on a drive with 15 MB free needs 20 MB and is too large, but with only the
		/// target on that drive 15 MB is enough.
		/// </summary>
		private bool IsFileTooLarge(DriveInfo driveInfo, string temporaryPath)
		{
			var log = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Diagnostic);
			try
			{
				var driveName = JalvaRa.Utils.Utils.GetNormalizedDriveName(driveInfo.Name);
				var tempIsOnDrive = temporaryPath.StartsWith(driveName);
				var targetIsOnDrive = LocalTargetFilePath.StartsWith(driveName);
				if (tempIsOnDrive && targetIsOnDrive)
				{
					var tooLarge = driveInfo.AvailableFreeSpace < (Size * 2);
					if (tooLarge)
						log.Error(
							"{0} Not enough space for temporary and target files which are both on drive: {1}, Bytes available: {2}, Bytes needed {3}",
							this, driveName, driveInfo.AvailableFreeSpace, Size * 2);
					else
						log.Log(
							"{0} Temporary and target files are both on drive: {1}, Bytes available: {2}, Bytes needed {3}",
							this, driveName, driveInfo.AvailableFreeSpace, Size * 2);

					return tooLarge;
				}

				if ((tempIsOnDrive || targetIsOnDrive) && (driveInfo.AvailableFreeSpace < Size))
				{
					log.Error("{0} The file is too large for the drive: {1}", this, driveName);
					return true;
				}

				return false;
			}
			finally
			{
				log.Exit();
			}
		}

		/// <summary>
		/// Keeps the low 16 bits of the exception's HRESULT and compares them with two error codes.
		/// </summary>
		private static bool IsDiskFullException(Exception ex)
		{
			var hResult = (Marshal.GetHRForException(ex) & 0xFFFF);
			return (0x27 == hResult || 0x70 == hResult);
		}

		public override TelemetryEvent SuccessTelemetry(TimeSpan elapsed)
		{
			return new TransferSucceededEvent
			{
				TransferType = TelemetryType(),
				FileSize = Size,
				TimeTaken = elapsed

			};
		}

		/// <summary>
		/// Any config allowing more than one concurrent request is reported as threaded; the
		/// single-request config reports Normal.
		/// </summary>
		private TransferType TelemetryType()
		{
			return TransferConfig.MaxConcurrentRequests <= 1 ? TransferType.Normal : TransferType.Threaded;
		}

		public override TelemetryEvent FailureTelemetry(string failureReason)
		{
			return new TransferFailedEvent
			{
				TransferType = TelemetryType(),
				FileSize = Size,
				FailureReason = failureReason
			};
		}

		/// <summary>
		/// Identifies a download by local parent folder, remote parent folder ID and stream ID, not
		/// by file name. Two downloads of the same stream into the same folder are therefore
		/// duplicates even under different names.
		/// </summary>
		protected class FileDownloadEquatable : TransferEquatable
		{
			private readonly string _localParentPath;
			private readonly string _parentFolderId;
			private readonly string _streamId;
			private readonly int _hash;

			public FileDownloadEquatable(FileDownload download)
			{
				_localParentPath = Path.GetDirectoryName(download.LocalTargetFilePath);
				_parentFolderId = download.RemoteSourceFile.ParentID;
				_streamId = download.RemoteSourceFile.StreamId;
				// Computed once from the three fields, so later changes to the download do not
				// change the key's hash.
				_hash = string.Format("download{0}{1}{2}", _localParentPath, _parentFolderId, _streamId).GetHashCode();
			}

			private bool Equals(FileDownloadEquatable other)
			{
				return Transfer.LocalPathsEqual(_localParentPath, other._localParentPath)
					   && Transfer.MeldaRixIdsEqual(_parentFolderId, other._parentFolderId)
					   && Transfer.MeldaRixIdsEqual(_streamId, other._streamId);
			}

			/// <summary>
			/// Any TransferEquatable of another type is unequal.
			/// </summary>
			public override bool Equals(TransferEquatable other)
			{
				return other is FileDownloadEquatable && Equals((FileDownloadEquatable)other);
			}

			public override bool Equals(object obj)
			{
				return obj is FileDownloadEquatable && Equals((FileDownloadEquatable)obj);
			}

			public override int GetHashCode()
			{
				return _hash;
			}
		}
	}
}
