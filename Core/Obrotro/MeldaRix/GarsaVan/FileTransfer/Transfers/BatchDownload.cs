/*
 * Downloads a group of files that share one local parent folder as a single zip archive from the
 * remote service, then unpacks each entry onto its own target path. DoTransfer calls Download.
 * Download first fetches the archive to a temp path, after a disk-space check and a size estimate.
 * It then deletes local copies left under old names of renamed files, and matches the archive's
 * central-directory entries to downloads by file name, extracting each match. The finally block
 * guarantees that every download ends up in either the success map or the failure list. DoTransfer
 * then completes the successes and queues the failures in toRetry, unless the batch came back as
 * OperationCanceled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using static Obrotro.MeldaRix.Services.APIWrapper;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using JalvaRa.Utils;
using SyncCommon.Events.Models.Telemetry;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    /// <summary>
    /// when a folder is expanded into multiple levels of files, we download the zip file and extract it
    /// into the target paths
    /// </summary>
    class BatchDownload : BatchTransfer
    {
        #region Constants 

        /// <summary>
        /// These are the fixed sizes of the zip local file header, data descriptor, central
        /// directory header and end-of-central-directory record. They are used only to estimate the
        /// archive size in DownloadToTempPath.
        /// </summary>
        private const long FixedLocalFileHeaderLength = 30;
        private const long OptionalDataDescriptorSize = 16;
        private const long FixedPartCentralDirectoryFileHeader = 46; // Followed by n bytes of variable header file names(n), extra filds(q) and commentaires(m)
        private const long EndCentralDirectoryRecord = 22; // Followed by comment

        #endregion

        /// <summary>
        /// Holds the failures of the last run that was not cancelled. DoTransfer replaces the list
        /// each time it runs, and ToRetry hands it out as is.
        /// </summary>
        private List<SingleFileTransfer> toRetry = new List<SingleFileTransfer>();

        #region Properties

        /// <summary>
        /// Download keys a dictionary by the bare file name of each target path. Two entries with
        /// the same name make ToDictionary throw, which fails the whole batch with LocalIOError.
        /// </summary>
        public List<FileDownload> Downloads { get; set; }

        public override IEnumerable<SingleFileTransfer> Transfers => Downloads;

        #endregion

        #region Overrides

        /// <summary>
        /// Both the optimistic and the pessimistic default return a fresh FileDownloadConfig with
        /// the same settings.
        /// </summary>
        public override TransferConfig DefaultOptimisticConfig()
        {
            return new FileDownloadConfig();
        }
        public override TransferConfig DefaultPessimisticConfig()
        {
            return new FileDownloadConfig();
        }

        public override IList<SingleFileTransfer> ToRetry() { return toRetry; }

        private void ReportDownloadsStarting()
        {
            // Reports the first download's directory for the whole batch. Because it indexes
            // Downloads[0], an empty batch throws here before anything is fetched.
            ReportTransferStarting(Path.GetDirectoryName(Downloads[0].LocalTargetFilePath));
        }

        public override SfResult DoTransfer()
        {
            ReportDownloadsStarting();
            IEnumerable<SuccessfulDownload> successful;
            IEnumerable<FailedDownload> failed;
            var result = Download(out successful, out failed);
            // Download returns OperationCanceled both for a cancelled API call and for a parent
            // folder that vanished after the fetch. In either case no per-file result is reported,
            // and toRetry keeps its previous contents.
            if (result != SfResult.OperationCanceled)
            {
                foreach (var success in successful)
                {
                    success.Download.CompletionTask.SetResult(true);
                    success.Download.ReportTransferCompleted();
                }
                // A fresh list ensures that only this run's failures are offered for retry.
                toRetry = new List<SingleFileTransfer>();
                foreach (var fail in failed)
                {
                    // The stored and reported result is what WillRetryTransfer returns for the raw
                    // failure, not the raw failure itself.
                    fail.FailureResult = fail.Download.WillRetryTransfer(fail.FailureResult);
                    fail.Download.SetDownloadedFileState(fail.FailureResult, null);
                    toRetry.Add(fail.Download);
                    fail.Download.ReportTransferFailed();
                }    
            }
            return result;
        }

        /// <summary>
        /// Returns Ok only when every download matched an archive entry and extracted. The out
        /// lists are assigned in finally, so callers get them even after a caught exception. Files
        /// that extracted keep their Ok state even when the batch result is a failure.
        /// </summary>
        private SfResult Download(out IEnumerable<SuccessfulDownload> successfulDownloadsOut, out IEnumerable<FailedDownload> failedDownloadsOut)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FileInfo downloaded = null;
            // The map is keyed by download so that the finally block can test membership directly.
            // Failures live in a list that is scanned instead.
            var successfulDownloads = new Dictionary<FileDownload, SuccessfulDownload>();
            var failedDownloads = new List<FailedDownload>();
            try
            {
                trace.Log($"{this} starting download");
                var downloadResult = DownloadToTempPath(out downloaded);
                if (downloadResult != SfResult.Ok)
                {
                    trace.Error($"{this} Download failed: {downloadResult}");
                    // A failed fetch fails every file with the fetch's own result code.
                    failedDownloads.AddRange(Downloads.Select(dl => new FailedDownload { Download = dl, FailureResult = downloadResult }));
                    return downloadResult;
                }

                // The archive is already on disk here. All files fail as cancelled, and the
                // finally block removes the archive.
                if (Directory.Exists(LocalParentFolderPath) == false)
                {
                    trace.Error($"{this} The directory no longer exists. Downloaded file will be deleted.");
                    failedDownloads.AddRange(Downloads.Select(dl => new FailedDownload { Download = dl, FailureResult = SfResult.OperationCanceled }));
                    return SfResult.OperationCanceled;
                }

                // This must run before the name map is built, because it can rewrite
                // LocalTargetFilePath to the stored name. The map then uses the updated names.
                RemoveOldNamesOfRenamedFiles(Downloads);

                trace.Log($"{this} extracting files");
                // Keys are bare file names compared with the default, case-sensitive string
                // comparer. An archive entry whose name differs in case or carries a folder prefix
                // matches nothing.
                var downloadsByFileName = Downloads.ToDictionary(dl => Path.GetFileName(dl.LocalTargetFilePath));
                using (var zip = ZipStorer.Open(downloaded.FullName, FileAccess.Read))
                {
                    foreach (var zippedFile in zip.ReadCentralDir())
                    {
                        FileDownload download;
                        // Archive entries without a matching download are skipped. Their downloads
                        // are marked failed in the finally block.
                        if (downloadsByFileName.TryGetValue(zippedFile.FilenameInZip, out download))
                        {
                            FileInfo extractedFile;
                            var extractResult = ExtractZippedFileToTargetPath(zip, zippedFile, download, out extractedFile);
                            if (extractResult == SfResult.Ok)
                            {
                                successfulDownloads.Add(download, new SuccessfulDownload { Download = download, DownloadedFile = extractedFile });
                                download.SetDownloadedFileState(SfResult.Ok, extractedFile);
                            }
                            else
                            {
                                failedDownloads.Add(new FailedDownload() { Download = download, FailureResult = extractResult });
                            }
                        }
                    }
                }
                trace.Log($"{this} extract finished: {successfulDownloads.Count} success, {failedDownloads.Count} fail");

                // A single per-file failure turns the batch result into UnknownError.
                return failedDownloads.Count > 0 ? SfResult.UnknownError : SfResult.Ok;
            }
            catch (Exception ex)
            {
                // Files extracted before the exception stay successful. All others become
                // LocalIOError failures in the finally block.
                trace.Error($"{this} exception");
                trace.Except(ex);
                return SfResult.LocalIOError;
            }
            finally
            {
                // This catches downloads never reached: those missing from the archive, those
                // whose names did not match, and those left when an exception cut the loop short.
                // Each becomes a LocalIOError failure.
                foreach (var dl in Downloads)
                {
                    if (successfulDownloads.ContainsKey(dl) == false && failedDownloads.Exists(f => f.Download == dl) == false)
                    {
                        failedDownloads.Add(new FailedDownload() { Download = dl, FailureResult = SfResult.LocalIOError });
                    }
                }
                successfulDownloadsOut = successfulDownloads.Select(kvp => kvp.Value);
                failedDownloadsOut = failedDownloads;

                // The archive is cleaned up in every outcome. downloaded stays null when the fetch
                // failed, because DownloadToTempPath has already removed its own temp file in that
                // case.
                Queue.TempFileCleaner.CleanupTempFile(downloaded?.FullName);

                trace.Exit();
            }
        }

        /// <summary>
        /// A missing target is extracted directly onto its path. An existing target is extracted to
        /// a temp path first and moved over the old file only after the size check passes, so a bad
        /// extraction never damages it. All steps run inside Queue.EnterUnderConstruction for the
        /// target. The method returns Ok only if extraction, size check, replacement and timestamp
        /// setting all succeed.
        /// </summary>
        private SfResult ExtractZippedFileToTargetPath(
            ZipStorer zip, 
            ZipStorer.ZipFileEntry zippedFile, 
            FileDownload download, 
            out FileInfo extractedFile)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.High);
            extractedFile = null;
            var alreadyExists = false;
            // An empty path tells the finally block that no temp file was chosen yet.
            var extractPath = "";
            try
            {
                trace.Log($"{this} extracting {download.LocalTargetFilePath}");

                using (Queue.EnterUnderConstruction(download.LocalTargetFilePath))
                {
                    alreadyExists = File.Exists(download.LocalTargetFilePath);
                    extractPath = alreadyExists ? GenerateTempPath() : download.LocalTargetFilePath;

                    if (zip.ExtractFile(zippedFile, extractPath) == false)
                    {
                        // Only a fresh target is deleted here. When the file already existed, the
                        // partial data sits in the temp path, which the finally block removes.
                        if (alreadyExists == false)
                        {
                            DeleteLocalFile(extractPath);
                        }
                        trace.Error($"{this} extract failed for {download.LocalTargetFilePath}");
                        return SfResult.LocalIOError;
                    }

                    var fi = new FileInfo(extractPath);
                    // For example, an expected Size of 1000 with 998 bytes extracted gives
                    // LocalIOError and discards the extracted data.
                    if (fi.Length != download.Size)
                    {
                        if (alreadyExists == false)
                        {
                            DeleteLocalFile(extractPath);
                        }
                        trace.Error($"{this} invalid size for extracted file: expected {download.Size}, actual {fi.Length}");
                        return SfResult.LocalIOError;
                    }

                    if (alreadyExists)
                    {
                        // After a successful move, the temp path no longer holds the file. The
                        // finally block still passes that path to the cleaner.
                        var replaceResult = SFSUtils.MoveFileReplaceIfExists(extractPath, download.LocalTargetFilePath);
                        if (replaceResult != SfResult.Ok)
                        {
                            trace.Error($"{this} Unable to replace existing file, Error: {replaceResult}");
                            return replaceResult;
                        }
                    }

                    var createdTime = SFSUtils.GetCreatedDate(download.RemoteSourceFile);
                    var replacedTime = SFSUtils.GetModifiedDate(download.RemoteSourceFile);
                    // Both times come from the remote file; they are set only under the
                    // PersistFileTimestamp policy.
                    // A failure here fails the file even though its content is already in place.
                    if (SFSUtils.SetFileTimeStamps(download.LocalTargetFilePath, replacedTime.Ticks, createdTime.Ticks))
                    {
                        trace.Log($"{this} extract succeeded {download.LocalTargetFilePath}");
                        extractedFile = new FileInfo(download.LocalTargetFilePath);
                        // The local record is updated only after the content and times are both
                        // set, with the file's write time as it then stands.
                        download.UpdateFolderAndGlobalPrimeDatabases(download.LocalTargetFilePath, extractedFile.LastWriteTimeUtc.Ticks);
                        return SfResult.Ok;
                    }
                    else
                    {
                        return SfResult.LocalIOError;
                    }
                }


            }
            catch (Exception ex)
            {
                trace.Error($"{this} extract failed for {download.LocalTargetFilePath}");
                trace.Except(ex);
                return SfResult.LocalIOError;
            }
            finally
            {
                // Only temp extraction paths are cleaned up. When the target was new, extractPath
                // is the target itself and must stay.
                if (alreadyExists && string.IsNullOrEmpty(extractPath) == false)
                {
                    Queue.TempFileCleaner.CleanupTempFile(extractPath);
                }
                trace.Exit();
            }
        }


        /// <summary>
        /// The expected archive size is the content size plus, per file, the target path length and
        /// the fixed header sizes, plus one end record. For example, 3 files of 100 bytes with
        /// 20-character paths give 300 + 60 + 3 × 92 + 22 = 658 bytes. Exceptions are not caught
        /// here; they reach Download's catch.
        /// </summary>
        private SfResult DownloadToTempPath(out FileInfo downloadedZip)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                downloadedZip = null;
                var tempFilePath = GenerateTempPath();
                if (!EnoughDiskSpace(tempFilePath))
                {
                    trace.Error($"{this} not enough space to download");
                    return SfResult.StorageError;
                }
                var totalBytes = Downloads.Sum(dl => dl.Size);
                long sumDownloadPaths = Downloads.Sum(dl => dl.LocalTargetFilePath.Length);
                var zipEstBytesPerFileEntry = Downloads.Count * (FixedLocalFileHeaderLength + OptionalDataDescriptorSize + FixedPartCentralDirectoryFileHeader);
                totalBytes += sumDownloadPaths + zipEstBytesPerFileEntry + EndCentralDirectoryRecord; // Add additional bytes from the outer zip file

                FileInfo downloaded = null;
                var apiHelper = GetApiHelper();
                apiHelper.Invoke(
                    () =>
                    {
                        // The closure writes the local variable, which is copied to the out
                        // parameter only after Invoke reports success.
                        downloaded= apiHelper.API.BulkDownload(
                            MeldaRixParentFolderId,
                            Downloads.Select(dl => dl.MeldaRixId).ToList(),
                            totalBytes,
                            tempFilePath,
                            new StatusHandler(GetFileTransferStatusHandler(LocalParentFolderPath).Invoke),
                            CancellationTokenSource.Token
                        );
                    },
                    false
                    );
                if (!apiHelper.Success)
                {
                    // On failure the temp file is removed here and downloadedZip stays null. A
                    // requested cancellation overrides the API's own result, so DoTransfer skips
                    // per-file reporting.
                    Queue.TempFileCleaner.CleanupTempFile(tempFilePath);
                    return CancellationTokenSource.IsCancellationRequested 
                        ? SfResult.OperationCanceled 
                        : apiHelper.Result;
                }

                downloadedZip = downloaded;
                return SfResult.Ok;
            }
            finally
            {
                trace.Exit();
            }
        }
        /// <summary>
        /// downloaded zip file contains all children,  we are going to unzip into the local root folder
        /// so we need to ensure enough disk space on the drives of the local folder and of the temp path
        /// </summary>
        private bool EnoughDiskSpace(string downloadTempPath)
        {
            // The required space is the sum of file sizes, doubled when both paths resolve to the
            // same drive object, so 400 MB of files on one drive needs more than 800 MB free. A
            // drive that could not be resolved counts as unlimited space. An exception is logged
            // and treated as enough space.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.High);
            try
            {
                DriveInfo localDrive = null;
                DriveInfo tempDrive = null;
                foreach (var drive in EnumerateDrives())
                {
                    if (PathOnDrive(drive, LocalParentFolderPath))
                    {
                        localDrive = drive;
                    }
                    if (PathOnDrive(drive, downloadTempPath))
                    {
                        tempDrive = drive;
                    }
                    if (localDrive != null && tempDrive != null)
                    {
                        break;
                    }
                }
                var requiredSpace = Downloads.Sum(dl => dl.Size);

                // destination and temp are on the same drive? Need at least twice the space 
                if (localDrive == tempDrive)
                {
                    requiredSpace *= 2;
                }

                var hasSpace = new Func<DriveInfo, bool>(drive =>
                {
                    return (drive?.AvailableFreeSpace ?? long.MaxValue) > requiredSpace;
                });
                return hasSpace(localDrive) && hasSpace(tempDrive);
            }
            catch (Exception ex)
            {
                trace.Error($"{this} exception checking disk space; continuing");
                trace.Except(ex);
                return true;
            }
            finally
            {
                trace.Exit();
            }
        }
        private IEnumerable<DriveInfo> EnumerateDrives()
        {
            // Drives that are not ready and the root "/" drive are skipped. A path that only the
            // root drive would match therefore resolves to no drive, and its space check passes.
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name.Equals("/") == false)
                {
                    yield return drive;
                }
            }
        }
        private bool PathOnDrive(DriveInfo drive, string path)
        {
            // This is a plain string prefix test against the normalized drive name.
            var normalizedDriveName = JalvaRa.Utils.Utils.GetNormalizedDriveName(drive.Name);
            return path.StartsWith(normalizedDriveName);
        }
        /// <summary>
        /// if we download the zip file meldarix will give us the new filename of the file (as it appears on meldarix)
        /// - delete the old file if it exists in the folder (on case sensitive system meldarixdata.txt and meldarixData.txt could both exist)
        /// - set the filename of the meldarix item to the new filename (so path will be updated)
        /// </summary>
        private void RemoveOldNamesOfRenamedFiles(IEnumerable<FileDownload> successfulDownloads)
        {
            // Joins the prime storage file records under the parent folder to the downloads by
            // stream id. Where the stored name differs from the download's name, the file under
            // the download's name is deleted and the download switches to the stored name.
            // Exceptions are logged and swallowed. Extraction then goes ahead, and any pairs not
            // yet handled keep their old names.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.High);
            try
            {
                var sfNames = from pf in GetPrimeStorage().SelectChildren(LocalParentFolderPath).Where(pf => pf is SFPrimeFile).Cast<SFPrimeFile>()
                              join dl in successfulDownloads on pf.StreamId equals dl.RemoteSourceFile.StreamId
                              select new { OldName = dl.FileName, NewName = pf.FileName, Download = dl };

                foreach(var names in sfNames.Where(names => SFSUtils.LocalFileNamesEqual(names.OldName, names.NewName) == false))
                {
                    var oldFullPath = Path.Combine(LocalParentFolderPath, names.OldName);
                    // The delete is guarded by the same under-construction marker that extraction
                    // uses.
                    using (Queue.EnterUnderConstruction(oldFullPath))
                    {
                        DeleteLocalFile(oldFullPath);
                    }

                    var newFullPath = Path.Combine(LocalParentFolderPath, names.NewName);
                    // The target path and the remote file name are updated together, so the name
                    // map and the extraction both use the new name.
                    names.Download.LocalTargetFilePath = newFullPath;
                    names.Download.RemoteSourceFile.FileName = names.NewName;
                }
            }
            catch (Exception ex)
            {
                trace.Error($"{this} exception during rename cleanup");
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }

        #endregion

        #region Telemetry

        /// <summary>
        /// Both success and failure events report the batch's total Size under the ReadToEnd type.
        /// </summary>
        public override TelemetryEvent SuccessTelemetry(TimeSpan elapsed)
        {
            return new TransferSucceededEvent
            {
                TransferType = TransferType.ReadToEnd,
                FileSize = Size,
                TimeTaken = elapsed,
            };
        }

        public override TelemetryEvent FailureTelemetry(string failureReason)
        {
            return new TransferFailedEvent
            {
                TransferType = TransferType.ReadToEnd,
                FileSize = Size,
                FailureReason = failureReason,
            };
        }

        #endregion

        public override string ToString()
        {
            // This string prefixes every trace message in this class.
            return $"[BatchDownload: {MeldaRixParentFolderId} --> {LocalParentFolderPath} ({Downloads.Count} files) ]";
        }

        /// <summary>
        /// FailureResult is a mutable field because DoTransfer overwrites it with
        /// WillRetryTransfer's answer.
        /// </summary>
        private class FailedDownload
        {
            public FileDownload Download;
            public SfResult FailureResult;
        }
        private class SuccessfulDownload
        {
            public FileDownload Download;
            public FileInfo DownloadedFile;
        }
    }
}
