/*
 * Reconciles one sync job's local folder tree with its remote folder tree, using prime storage as
 * the last-known state that decides which side changed. Synchronize walks the remote tree
 * depth-first: RunSyncFromQueue pops folders from the _folderQueue stack, merges each folder's
 * remote, local and prime children, and sends every child to a folder or file handler chosen by
 * which sides exist. Handlers queue transfers, rename, trash or delete items, and update prime,
 * overlays and dashboard. Pending-child counters carry completions upward, so a folder's remote
 * ProgenyEditDate is stored only after all its children finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;

using JalvaRa.SyncEngine.Dashboard;
using JalvaRa.FileSystem;
using Obrotro.MeldaRix.Services;

using Obrotro.MeldaRix.GarsaVan.Migration;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.GarsaVan.Extensions;
using Obrotro.MeldaRix.GarsaVan.OS;
using Obrotro.MeldaRix.GarsaVan.OS.Windows;
using Obrotro.MeldaRix.GarsaVan.Merge;
using Obrotro.MeldaRix.GarsaVan.Merge.Base;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using Obrotro.MeldaRix.GarsaVan.Overlays;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;
using Obrotro.MeldaRix.GarsaVan.Properties;

using JalvaRa.SyncEngine;
using SyncCommon.Settings;
using JalvaRa.Diagnostics;
using SyncCommon.FileSystem;

using FileSystemObjectType = Obrotro.MeldaRix.GarsaVan.Utils.FileSystemObjectType;
using Obrotro.MeldaRix.GarsaVan.FileTransfer;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan
{
	/// <summary>
	/// One instance works for one SyncJob and keeps the walk state in instance fields. _folderQueue
	/// is replaced on each Synchronize call and is swapped out during nested walks started by
	/// OnUpdateFile, so a walk's stack belongs to whichever call last assigned it. Public entry
	/// points are StartupSync, Synchronize, OnUpdateFile, OnRenameFile and OnMacFolderChanged.
	/// </summary>
	class SyncAlgorithm
	{
		/// <summary>
		/// Backed by a static field, so a value set through any instance is seen by all of them.
		/// ResolveConflictOnServerHelper sets it to true in its finally block whether or not the
		/// rename succeeded, and nothing in this class sets it back to false.
		/// </summary>
		public bool IsAboutResolvingConflict
		{
			get { return _isAboutResolvingConflict; }
			set { _isAboutResolvingConflict = value; }
		}

		private string _localPath = string.Empty;
		private bool _persistFileTimestamp = true;

		private SyncJob _job;
		/// <summary>
		/// The job's prime storage: the last-known record of each synced path (ID, name, hash,
		/// size, local write ticks, ProgenyEditDate). It is the third side of every
		/// remote/local/prime comparison, and its records are keyed by full local path.
		/// </summary>
		private Obrotro.MeldaRix.GarsaVan.PrimeStorage.PrimeStorageRoot _prime;
		private APIHelper _apiHelper;
		private TransferQueue _transferQueue;
		private DataModel _dashboard;
		/// <summary>
		/// A stack, so folders are visited depth-first even though the name says queue. Synchronize
		/// creates a new one per run, RunSyncFromQueue drains it, ResolveConflictOnServerHelper may
		/// push a renamed item onto it, and OnUpdateFile replaces it for nested walks.
		/// </summary>
		private Stack<StorageFile> _folderQueue;
		private readonly IShell _shell;
		private bool _isSFAccountRoot;
		/// <summary>
		/// Static, so every SyncAlgorithm in the process shares one conflict flag.
		/// </summary>
		private static bool _isAboutResolvingConflict;
		/// <summary>
		/// Answers whether a parent folder keeps file versions. That decides conflicts: with
		/// versions, the local file is uploaded over the remote one; without them, the remote file
		/// is renamed first and the local file is then uploaded.
		/// </summary>
		private FolderVersioningEnabledCache _folderVersioningEnabledCache;
		private SyncEngineService _syncEngineService;
		private FileProgressAll _fileProgress;
		/// <summary>
		/// Set of paths this class is writing to. Moves, creates, trashes and renames are wrapped
		/// in UnderConstructionState using-blocks so the paths are marked only for that step, and
		/// PrepareUpload reads the set to skip files that are still being downloaded.
		/// </summary>
		private UnderConstructionCollection _underConstruction;
		/// <summary>
		/// Receives the started/completed check events and the root-not-found event.
		/// </summary>
		private ISyncEventPublisher _eventPublisher;

		public SyncAlgorithm(ISyncEventPublisher publisher, APIHelper apiHelper, SyncJob job, TransferQueue transferQueue, DataModel dashboardData, FolderVersioningEnabledCache folderVersioningEnabledCache, SyncEngineService syncEngineService, FileProgressAll fileProgress, IShell shell, UnderConstructionCollection underConstruction)
		{
			_job = job;
			// Prime storage comes from the job, not from a parameter, so it follows the job when
			// RenameJobFolder re-roots it.
			_prime = job.PrimeStorage;
			_apiHelper = apiHelper;
			_transferQueue = transferQueue;
			_dashboard = dashboardData;
			_shell = shell;
			// The same test RunSyncFromQueue applies per folder: an ordinal, case-sensitive "a"
			// first character plus IsSFGuid.
			_isSFAccountRoot = _job.FolderId.StartsWith("a", false, CultureInfo.InvariantCulture) && job.FolderId.IsSFGuid();
			// Policy is read once here; FileRemoteLocalPrime reads
			// Settings.Policy.PersistFileTimestamp directly when it decides whether to store
			// corrected timestamps.
			_persistFileTimestamp = Settings.Policy.PersistFileTimestamp;
			_folderVersioningEnabledCache = folderVersioningEnabledCache;
			_syncEngineService = syncEngineService;
			_fileProgress = fileProgress;
			_eventPublisher = publisher;
			_underConstruction = underConstruction;
		}

		/// <summary>
		/// Runs a remote pass, then a local scan whose changes are applied one by one through
		/// OnUpdateFile. When the scan succeeds the remote pass's result is returned, even if
		/// individual local changes failed; those failures are only logged. A halt between changes
		/// throws SyncJobHaltedException out of the method, and the finally block still publishes
		/// the completed event.
		/// </summary>
		public SfResult StartupSync()
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			try
			{
				trace.Log("Checking for cloud changes");
				// True enables the ProgenyEditDate shortcut, so the remote pass skips the whole
				// tree or any subtree whose stored date matches the server's.
				var cloudChangesResult = Synchronize(true);
				trace.Log("Cloud check finished with result {0}", cloudChangesResult);

				trace.Log("Checking for local changes");
				// Synchronize already published and closed its own started/completed pair, so
				// subscribers see a second pair for the local phase; this one is closed in the
				// finally block below.
				OnCloudOrLocalCheckStarted();
				List<SyncFolderChange> changes;
				SfResult result = ScanLocalFileSystem(_job.LocalFolderPath, out changes);
				if (result == SfResult.Success)
				{
					trace.Log("Local file system check found {0} changes", changes.Count);
					trace.Log("Applying changes");
					// Collected only to count successes for the summary log line.
					var results = new List<SfResult>(changes.Count);
					foreach (var change in changes)
					{
						ThrowExceptionIfJobHalted();
						var changeResult = OnUpdateFile(change);
						results.Add(changeResult);
						if (changeResult != SfResult.Success)
						{
							trace.Error("Failed to apply change; continuing {0} {1}", changeResult, change);
						}
					}
					trace.Log("Applied {0} of {1} changes", results.Count(r => r == SfResult.Success), changes.Count);
					// The cloud result is returned, not a summary of the local changes; a caller
					// sees Success even when some local changes failed.
					return cloudChangesResult;
				}
				else
				{
					trace.Error("Local file system check finished with result {0}", result);
					// A failed scan stops here, before any change is applied; cloudChangesResult
					// is dropped in this case.
					return result;
				}
			}
			finally
			{
				OnCloudOrLocalCheckCompleted();
				trace.Exit();
			}
		}

		private void OnCloudOrLocalCheckStarted()
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);

			var actionEvent = new CloudOrLocalCheckStartedEvent();
			_eventPublisher.Publish(actionEvent);

			trace.Exit();
		}

		private void OnCloudOrLocalCheckCompleted()
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);

			var actionEvent = new CloudOrLocalCheckCompletedEvent();
			_eventPublisher.Publish(actionEvent);

			trace.Exit();
		}

		/// <summary>
		/// Walks the local tree breadth-first from localFolderPath and only collects
		/// SyncFolderChange entries; nothing is applied here. A failing folder is logged and the
		/// walk goes on with the rest. Any exception, including SyncJobHaltedException from the
		/// halt check in the loop, is caught below and turned into Failure, so callers see a halt
		/// here as a failed scan.
		/// </summary>
		private SfResult ScanLocalFileSystem(string localFolderPath, out List<SyncFolderChange> changes)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			changes = new List<SyncFolderChange>();

			try
			{
				Queue<StorageFileLocal> folders = new Queue<StorageFileLocal>();
				// The job root has no prime record of its own, so FakeRootPrime stands in for it;
				// any other start path uses its stored prime folder, which may be null if the
				// folder was never synced.
				SFPrimeFolder folder = localFolderPath.LocalPathsEqual(_job.LocalFolderPath) ? _prime.FakeRootPrime() : _prime.Select<SFPrimeFolder>(localFolderPath);
				// The start entry pairs the parent directory path, the live DirectoryInfo and the
				// prime folder, the same shape ScanLocalFolder queues for subfolders.
				folders.Enqueue(new StorageFileLocal(Path.GetDirectoryName(localFolderPath), new DirectoryInfo(localFolderPath), folder));

				int numEntriesScanned = 0;

				while (folders.Count > 0)
				{
					ThrowExceptionIfJobHalted();
					StorageFileLocal folderStorage = folders.Dequeue();
					SfResult result = ScanLocalFolder(folderStorage, folders, changes, ref numEntriesScanned);
					if (result != SfResult.Success)
					{
						trace.Log(String.Format("Scan failed ({0}) for {1}", result, folderStorage));
					}
				}

				trace.Log("Scan found a total of {0} files and folders in {1}", numEntriesScanned, localFolderPath);
				return SfResult.Success;
			}
			catch (Exception ex)
			{
				trace.Error(String.Format("Local scan failed for {0}", localFolderPath));
				trace.Except(ex);
				return SfResult.Failure;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Merges one local folder's entries with its prime children and decides each child's
		/// change type. Local missing gives Delete; prime missing gives Create; a name differing
		/// from prime gives Rename; a file whose size or time moved gives Update; an unchanged file
		/// only gets its overlay and read-only state refreshed. A folder seen on both sides is
		/// queued for scanning. New, deleted and renamed folders are not queued here, because
		/// applying their changes through OnUpdateFile handles what lies below them.
		/// </summary>
		private SfResult ScanLocalFolder(StorageFileLocal parentFolder, Queue<StorageFileLocal> foldersToScan, List<SyncFolderChange> changes, ref int runningCount)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);

			try
			{
				var parentDirectoryInfo = parentFolder.LocalFSInfo as DirectoryInfo;
				if (parentDirectoryInfo != null)
				{
					// The DirectoryInfo may have been captured earlier in the scan, so it is
					// refreshed before Exists is trusted; a folder deleted in the meantime returns
					// FileNotFound, which the caller only logs.
					parentDirectoryInfo.Refresh();
				}
				if (parentDirectoryInfo == null || !parentDirectoryInfo.Exists)
				{
					trace.Log("Directory no longer exists, skipping {0}", parentFolder);
					return SfResult.FileNotFound;
				}

				// A legacy per-folder database is imported into prime before merging, so its
				// entries take part in this folder's comparison.
				LoadAndRemoveOldFolderPrimeDb(parentFolder.LocalFullPath);

				trace.Log("{0}: starting scan", parentFolder);
				var mergedItemsInFolder = MergeChildren(new StorageFileLocalMerger(_prime), parentFolder);
				foreach (StorageFileLocal child in mergedItemsInFolder)
				{
					// Hidden or invalidly named items are skipped whatever their prime state. Only
					// files get the Excluded overlay; a skipped folder gets no overlay and nothing
					// below it is scanned.
					if ((null != child.LocalFSInfo) && !ShouldSyncLocalFileOrFolder(child.LocalFSInfo))
					{
						trace.Log(String.Format("Skipping hidden or excluded file/folder {0}", parentFolder.LocalFullPath));
						if (child.LocalFSInfo is FileInfo)
						{
							_job.Overlays.Set(child.LocalFullPath, Overlay.Excluded);
						}
						continue;
					}

					// if has a prime folder and it is excluded, delete from prime
					if (RemovePrimeFolderIfExcluded(child))
					{
						// A child whose prime folder ID is excluded is dropped after its prime
						// record is deleted, so nothing under it is scanned or reported.
						trace.Log(String.Format("Skipping folder excluded by id {0}", child.PrimeFolder.ID));
						continue;
					}

					// Counts every child that passed the filters, including unchanged files and
					// queued folders, not only changed ones.
					runningCount++;
					SyncFolderChange change = null;
					if (null == child.LocalFSInfo)
					{
						// A child with no local entry came only from prime, which means it was
						// deleted locally since the last sync.
						change = new SyncFolderChange() { ChangeType = SyncFolderChangeType.Delete, FilePath = child.LocalFullPath, OldFilePath = child.LocalFullPath };
					}
					else if (null == child.Prime)
					{
						// A local item unknown to prime is new; files get the InProgress overlay
						// now because the change will lead to an upload.
						change = new SyncFolderChange() { ChangeType = SyncFolderChangeType.Create, FilePath = child.LocalFullPath, OldFilePath = child.LocalFullPath };
						if (child.LocalFSInfo is FileInfo)
						{
							_job.Overlays.Set(child.LocalFullPath, Overlay.InProgress);
						}
					}
					else
					{
						// True only when a local file is paired with a prime file record; a local
						// file paired with a prime folder record does not qualify.
						var localFileInPrimeFolder = (child.LocalFSInfo is FileInfo) && (child.Prime is SFPrimeFile);
						// Rename is tested before content, so a file that was both renamed and
						// edited produces only a Rename change; OnRenameFile then compares hashes
						// and falls back to re-creating both paths when they differ.
						if (LocalFileOrFolderRenamed(child.LocalFSInfo, child.Prime as SfPrimeFileSystemEntry))
						{
							// OldFilePath is rebuilt from the prime name in the same folder, e.g.
							// prime "a.txt" and local "b.txt" in C:\Job give OldFilePath
							// C:\Job\a.txt and FilePath C:\Job\b.txt.
							change = new SyncFolderChange() { ChangeType = SyncFolderChangeType.Rename, FilePath = child.LocalFullPath, OldFilePath = Path.Combine(parentFolder.LocalFullPath, child.Prime.FileName) };
						}
						else if (localFileInPrimeFolder && LocalFileChanged(child.LocalFSInfo as FileInfo, child.Prime as SFPrimeFile))
						{
							change = new SyncFolderChange() { ChangeType = SyncFolderChangeType.Update, FilePath = child.LocalFullPath, OldFilePath = child.LocalFullPath };
							_job.Overlays.Set(child.LocalFullPath, Overlay.InProgress);
						}
						else if (localFileInPrimeFolder)
						{
							// The file is unchanged, so only its checkout state matters. The
							// dashboard's CICO record gives null when there is no record,
							// otherwise checked out by self or by others.
							var oldStatus = GetCheckoutStatusFromDb(child.LocalFullPath);
							if (oldStatus == null || oldStatus == SFCheckedOutState.NotCheckedOut)
							{
								trace.Log(String.Format("No change {0}", child.LocalFullPath));
								_job.Overlays.Set(child.LocalFSInfo.Name, Overlay.Synced);
								(child.LocalFSInfo as FileInfo).TryRemoveReadOnly();
								continue;
							}
							// A checked-out file gets the CheckedOut overlay; a file checked out
							// by others is also made read-only so local edits are blocked, while
							// one checked out by self stays writable.
							_job.Overlays.Set(child.LocalFullPath, Overlay.CheckedOut);
							if (oldStatus == SFCheckedOutState.CheckedOutByOthers)
							{
								(child.LocalFSInfo as FileInfo).TrySetReadOnly();
							}
						}
						else
						{
							// Reached by a local folder whose prime record has the same name, and
							// also by a local file paired with a prime folder record; both are
							// queued. In the second case the later scan returns FileNotFound,
							// because LocalFSInfo is not a DirectoryInfo, and the loop only logs
							// it.
							trace.Log(String.Format("Queueing subfolder for scan {0}", child.LocalFullPath));
							foldersToScan.Enqueue(child);
						}
					}
					if (null != change)
					{
						trace.Log("{0}", change);
						changes.Add(change);
					}
				}

				// Update parent folder overlay based on whether we synced this same folder earlier
				Overlay? overlay = _job.Overlays.Get(parentFolder.LocalFullPath);
				if (overlay != null)
				{
					_job.Overlays.Set(parentDirectoryInfo.Name, overlay.Value);
				}
				// Per-child results never reach the caller; only an exception makes the folder's
				// scan fail.
				return SfResult.Success;
			}
			catch (Exception ex)
			{
				trace.Error(String.Format("Failed to scan {0}", parentFolder));
				trace.Except(ex);
				return SfResult.Failure;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Returns true when the child's prime folder ID is in the job's excluded IDs, and deletes
		/// that prime record. A failed delete is logged and still returns true, so the child is
		/// skipped either way. Children without a prime folder, or without an ID, return false.
		/// </summary>
		private bool RemovePrimeFolderIfExcluded(StorageFileLocal fileOrFolder)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);

			bool excluded = false;
			if ((null != fileOrFolder.PrimeFolder?.ID) && (_job.ExcludedFolderIds.Contains(fileOrFolder.PrimeFolder.ID)))
			{
				excluded = true;
				trace.Log(String.Format("Deleting folder excluded from Prime {0}", fileOrFolder.LocalFullPath));
				try
				{
					_prime.Delete(fileOrFolder.LocalFullPath);
				}
				catch (Exception ex)
				{
					trace.Error(String.Format("Deleting folder '{0}' from SFPrimeDatabase failed.", fileOrFolder.LocalFullPath));
					trace.Except(ex);
				}
			}

			return excluded;
		}

		/// <summary>
		/// Rename detection is only a name comparison through LocalFileNamesEqual, so whether
		/// "Report.txt" against prime "report.txt" counts as a rename depends on that helper's
		/// comparison rules.
		/// </summary>
		private bool LocalFileOrFolderRenamed(FileSystemInfo file, SfPrimeFileSystemEntry prime)
		{
			return !(file.Name.LocalFileNamesEqual(prime.FileName));
		}

		/// <summary>
		/// Imports a legacy per-folder database found at folderPath joined with
		/// Globals.SFPrimeExtension, then deletes it. File records keep their stored modified
		/// times; folder records are written with local time 0. The database file is deleted even
		/// when reading it failed, so the import is tried only once, and an error during the delete
		/// itself is swallowed by the outer catch.
		/// </summary>
		private void LoadAndRemoveOldFolderPrimeDb(string folderPath)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);

			try
			{
				string oldDbPath = Path.Combine(folderPath, Globals.SFPrimeExtension);
				if (File.Exists(oldDbPath))
				{
					try
					{
						trace.Log(FunctionTraceLevel.Normal, String.Format("Found old db {0}", oldDbPath));
						// The import must finish and the old database be disposed before
						// File.Delete, because the using-block holds the file open until it ends.
						using (SFPrimeOld oldDb = new SFPrimeOld(_syncEngineService, folderPath, false))
						{
							var filesWithModifiedTimes = oldDb.SelectFiles();
							foreach (var fileWithModifiedTime in filesWithModifiedTimes)
							{
								string filePath = Path.Combine(folderPath, fileWithModifiedTime.Item1.FileName);
								_prime.UpdateOrInsert(fileWithModifiedTime.Item1, filePath, fileWithModifiedTime.Item2);
							}

							var subfolders = oldDb.SelectFolders();
							foreach (var folder in subfolders)
							{
								string folderOrSubfolderPath = Path.Combine(folderPath, folder.FileName);
								// Folders carry no local write time in the old format, so 0 is
								// stored.
								_prime.UpdateOrInsert(folder, folderOrSubfolderPath, 0);
							}
						}
					}
					catch (Exception ex)
					{
						trace.Log(String.Format("Failed to read old folder prime db {0}", oldDbPath));
						trace.Except(ex);
					}

					trace.Log(String.Format("Deleting old folder prime db {0}", oldDbPath));
					File.Delete(oldDbPath);
				}
			}
			catch (Exception ex)
			{
				trace.Except(ex);
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Hidden items are rejected first, whatever their type. Files must pass
		/// IsValidFilenameForSync; folders are always accepted; any other FileSystemInfo subtype is
		/// rejected.
		/// </summary>
		private bool ShouldSyncLocalFileOrFolder(FileSystemInfo local)
		{
			if (local.IsHidden())
			{
				return false;
			}
			if (local is FileInfo)
			{
				return ShouldSyncLocalFile(local as FileInfo);
			}

			if (local is DirectoryInfo)
			{
				return ShouldSyncLocalFolder(local as DirectoryInfo);
			}
			return false;
		}

		private bool ShouldSyncLocalFile(FileInfo local)
		{
			return local.Name.IsValidFilenameForSync();
		}

		private bool ShouldSyncLocalFolder(DirectoryInfo local)
		{
			return true;
		}

		/// <summary>
		/// Decides a local edit from size and write time, never content. With a prime record
		/// supplied, both come from it. With none, the record is looked up by full path, and if
		/// that is missing too, the local values stand in, so the diff is 0, the sizes match and
		/// the file counts as unchanged. Example: prime size 1000, local 1000, times a few ticks
		/// apart within TickDifferenceIsMinor gives unchanged; local 1001 gives changed whatever
		/// the time.
		/// </summary>
		private bool LocalFileChanged(FileInfo local, SFPrimeFile prime)
		{
			if (local == null)
			{
				return false;
			}

			long longDiff, expectedFileSizeBytes;

			if (prime == null)
			{
				var entity = _job.PrimeStorage.Select<SFPrimeFile>(local.FullName);
				// Falls back to the local length, so a file without a record never counts as
				// changed in size.
				expectedFileSizeBytes = entity?.FileSizeBytes ?? local.Length;
				long lastWriteTimeUtcTicksInDb = entity?.LocalDateUtcTicks ?? local.LastWriteTimeUtc.Ticks;
				longDiff = Math.Abs(local.LastWriteTimeUtc.Ticks - lastWriteTimeUtcTicksInDb);
			}
			else
			{
				expectedFileSizeBytes = prime.FileSizeBytes;
				longDiff = Math.Abs(local.LastWriteTimeUtc.Ticks - prime.LocalDateUtcTicks);
			}

			// Changed when the size differs or the time gap is outside TickDifferenceIsMinor; both
			// must match for an unchanged result.
			return !(local.Length == expectedFileSizeBytes && (longDiff).TickDifferenceIsMinor());
		}

		/// <summary>
		/// Polled between items by every loop in this class. The throw is caught only in
		/// ScanLocalFileSystem (turned into Failure) and rethrown by the per-item catches
		/// elsewhere, so in a walk it unwinds to the caller of Synchronize or OnUpdateFile.
		/// </summary>
		private void ThrowExceptionIfJobHalted()
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);
			try
			{
				if (_job.StopSyncing)
				{
					trace.Log(FunctionTraceLevel.Normal, "Throwing job halted exception");
					throw new SyncJobHaltedException();
				}
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// The remote pass. It fetches the job's root folder; a "notfound" error publishes
		/// SyncJobRootFolderNotFoundEvent and returns Success, and any other API error returns the
		/// helper's result. It then runs the migration check unless disabled, renames the local
		/// root to the remote name if needed, and records the size. With the shortcut on, an
		/// unchanged root ProgenyEditDate ends the pass. Otherwise the root triple is pushed and
		/// drained by RunSyncFromQueue. Exceptions, including halts, propagate after the completed
		/// event.
		/// </summary>
		public SfResult Synchronize(bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			SfResult result = SfResult.Disconnected;
			try
			{
				OnCloudOrLocalCheckStarted();
				trace.Log(FunctionTraceLevel.Normal, "Starting sync job for '{0}' at local path '{1}", _job.FolderId, _job.LocalFolderPath);

				// A new stack per pass, so items left over from an earlier pass cannot be
				// processed.
				_folderQueue = new Stack<StorageFile>();
				DirectoryInfo localDirectoryInfo = new DirectoryInfo(_job.LocalFolderPath);

				DirectoryEntry4 meldaRixFolder = null;

				// The second argument to Invoke is passed as true on every call in this class; the
				// outcome is read afterwards from Success, ErrorCode, ErrorMessage and Result
				// rather than from an exception.
				_apiHelper.Invoke(() =>
				{
					trace.Log(FunctionTraceLevel.Normal, "Getting info for '{0}'", _job.FolderId);
					meldaRixFolder = _apiHelper.API.GetItemInfo(_job.FolderId);
				}, true);

				if (!_apiHelper.Success)
				{
					trace.Error("Root of the Sync job failed with API.GetItemInfo failed with code {0}. {1}", _apiHelper.ErrorCode, _apiHelper.ErrorMessage);
					if (_apiHelper.ErrorCode == "notfound")
					{
						trace.Error($"Job {_job.FolderId} was not found remotely. Publish event SyncJobRootFolderNotFoundEvent");
						_eventPublisher.Publish(new SyncJobRootFolderNotFoundEvent(_job.Id));
						// Success is returned so the caller goes on normally; what to do about the
						// missing root is left to the event's subscribers.
						return SfResult.Success;
					}

					return _apiHelper.Result;
				}

				if (!Settings.Policy.DisableMigration)
				{
					// Runs on each pass, and only after the root info is known, because it is
					// given that folder entry.
					MigrationChecker.GetInstance(_eventPublisher).CheckNeedForMigrationRegularAccount(_job, meldaRixFolder, _apiHelper);
				}

				if (ShouldRenameJobFolder(meldaRixFolder))
				{
					DirectoryInfo newDirectoryInfo;
					result = RenameJobFolder(meldaRixFolder, out newDirectoryInfo);
					if (result != SfResult.Success)
					{
						// Error_AccessDenied is what RenameJobFolder returns for an IOException,
						// so a lock gets TargetFolderIsLocked; any other failure is recorded with
						// a different code. Either way the pass ends before any child is visited.
						if (result == SfResult.Error_AccessDenied)
						{
							trace.Error($"Renaming Job Folder '{_job.LocalFolderPath}' because a file/folder is locked by another process.");
							_syncEngineService.AddErrorToGlobalPrime(_job.LocalFolderPath, FileErrorCode.TargetFolderIsLocked);
						}
						else
						{
							trace.Error($"Renaming Job Folder '{_job.LocalFolderPath}' faild, Error Code: {result}.");
							_syncEngineService.AddErrorToGlobalPrime(_job.LocalFolderPath, FileErrorCode.FailedToRenameFile);
						}

						return result;
					}

					// The walk must start from the renamed directory, because the old path no
					// longer exists.
					localDirectoryInfo = newDirectoryInfo;
				}

				// Negative sizes are clamped, e.g. -1 gives 0.
				_job.SizeBytes = Math.Max(meldaRixFolder.SizeBytes, 0);
				if (bCloudCheckOptimization)
				{
					// The job's stored value is written by SaveJobUpToDate only after every root
					// child has reported completion, so equal dates mean nothing under the root
					// changed since the last complete pass.
					if (meldaRixFolder.ProgenyEditDateUtcTicks == _job.ProgenyEditDateUtcTicks)
					{
						trace.Log(FunctionTraceLevel.Verbose,
							$"(CloudCheck) ProgenyEditDate unchanged at {new DateTime(_job.ProgenyEditDateUtcTicks, DateTimeKind.Utc).ToLocalTime()}; job root folder '{_job.LocalFolderPath}' further checking skipped!");
						return SfResult.Success;
					}
					trace.Log(FunctionTraceLevel.Verbose,
						$"(CloudCheck) ProgenyEditDates differ (job={new DateTime(_job.ProgenyEditDateUtcTicks, DateTimeKind.Utc).ToLocalTime()}, cloud={new DateTime(meldaRixFolder.ProgenyEditDateUtcTicks, DateTimeKind.Utc).ToLocalTime()}); job root folder '{_job.LocalFolderPath}' will be checked further...");
				}
				// The root is paired with FakeRootPrime, so it always has local, remote and prime
				// sides; it is never dispatched itself, only its children are merged.
				var folderRemoteLocalPrime = StorageFile.FolderRemoteLocalPrime(_job.LocalFolderPath, localDirectoryInfo, meldaRixFolder, _prime.FakeRootPrime());
				_folderQueue.Push(folderRemoteLocalPrime);

				result = RunSyncFromQueue(bCloudCheckOptimization);
			}
			finally
			{
				OnCloudOrLocalCheckCompleted();
				trace.Exit();
			}

			return result;
		}

		/// <summary>
		/// Drains _folderQueue: for each popped folder it merges the children, sets the folder's
		/// pending-child count, and dispatches every child. Subfolders that need more work are
		/// pushed back, so the walk runs depth-first. Per-item failures are logged and skipped, and
		/// the method returns Success unless an exception escapes; SyncJobHaltedException is always
		/// rethrown.
		/// </summary>
		private SfResult RunSyncFromQueue(bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			ThrowExceptionIfJobHalted();

			SfResult result = SfResult.Success;

			while (_folderQueue.Count > 0)
			{
				ThrowExceptionIfJobHalted();
				StorageFile folder = _folderQueue.Pop();

				// Per-folder account-root test; under such a folder, files are skipped but still
				// counted as completed so the folder's counter can reach zero.
				bool isSFAccountRoot = folder.MeldarixFileId.StartsWith("a", false, CultureInfo.InvariantCulture) && folder.MeldarixFileId.IsSFGuid();

				Queue<StorageFile> mergedQueue;
				result = MergeStorageSubFoldersAndFiles(folder, out mergedQueue);

				if (result != SfResult.Success)
				{
					// A folder whose merge failed is marked with an error and the Error overlay
					// and its subtree is not visited this pass. It never reports completion to its
					// parent, so the parent's ProgenyEditDate is not stored and the next pass
					// visits it again.
					_syncEngineService.AddErrorToGlobalPrime(folder, FileErrorCode.FailedToRenameFile);
					_job.Overlays.Set(folder.LocalFullPath, Overlay.Error);
					trace.Error(string.Format("MergeStorageSubFoldersAndFiles() failed, result = {0}.  Ignore folder '{1}' and move on.",
											  result,
											  folder.LocalFullPath));
					// Reset so this folder's failure does not become the pass's result.
					result = SfResult.Success;
					continue;
				}

				trace.Log(FunctionTraceLevel.Special, "Folder {0} has {1} pending child updates", folder.LocalFullPath, mergedQueue.Count);

				if (mergedQueue.Count > 0)
				{
					// The count must be set before dispatching, because children can report
					// completion synchronously during dispatch. Example: three children give a
					// counter of 3; each success takes one off, and the third reaching 0 triggers
					// SaveFolderChildrenUpToDate for this folder.
					folder.SetPendingChildUpdates(mergedQueue.Count);
				}
				else
				{
					// A folder with no children to sync is complete at once: an InProgress overlay
					// becomes Synced, and saving it up to date also notifies its own parent.
					var overlay = _job.Overlays.Get(folder.LocalFullPath);
					if ((overlay != null) && (overlay.Value == Overlay.InProgress))
					{
						_job.Overlays.Set(folder.LocalFullPath, Overlay.Synced);
					}
					SaveFolderChildrenUpToDate(folder);
				}

				while (mergedQueue.Count > 0)
				{
					StorageFile fileOrFolder = mergedQueue.Dequeue();
					ThrowExceptionIfJobHalted();

					// The parent link lets NotifyParentOfSuccessfulChildUpdate find the counter to
					// decrement.
					fileOrFolder.Parent = folder;

					// MeldaRix account root cannot have files
					if (isSFAccountRoot && !fileOrFolder.IsFolder)
					{
						trace.Error(string.Format("MeldaRix account root cannot have files.  Skipping file '{0}'", fileOrFolder.LocalFullPath));
						NotifyParentOfSuccessfulChildUpdate(fileOrFolder);
						continue;
					}

					try
					{
						if (fileOrFolder.IsFolder)
						{
							bool processFurther = false;
							// Shortcut for a subfolder present on all three sides whose stored
							// ProgenyEditDate equals the server's: the subtree is skipped and
							// saved as up to date, which also notifies this folder.
							if (bCloudCheckOptimization && fileOrFolder.PrimeStorageExists() && fileOrFolder.MeldaRixStorageExists() && fileOrFolder.LocalStorageExists() && fileOrFolder.PrimeFolder.ProgenyEditDateUtcTicks == fileOrFolder.MeldaRixDirEnt.ProgenyEditDateUtcTicks)
							{
								trace.Log(FunctionTraceLevel.Verbose, $"(CloudCheck) ProgenyEditDate unchanged at {new DateTime(fileOrFolder.MeldaRixDirEnt.ProgenyEditDateUtcTicks, DateTimeKind.Utc).ToLocalTime()}; folder '{fileOrFolder.LocalFullPath}' finished processing");
								SaveFolderChildrenUpToDate(fileOrFolder);
								continue;
							}
							trace.Log("Calling DispatchFolderHandler for '{0}'", fileOrFolder.LocalFullPath);
							try
							{
								result = DispatchFolderHandler(fileOrFolder, out processFurther, bCloudCheckOptimization);
							}
							catch (PathTooLongException ex)
							{
								trace.Error(string.Format("Failed with path length error, ignoring folder {0}", fileOrFolder.LocalFullPath));
								trace.Except(ex);
								NotifyParentOfSuccessfulChildUpdate(fileOrFolder);
								_syncEngineService.AddErrorToGlobalPrime(fileOrFolder, FileErrorCode.TargetPathOrFileNameTooLong);
								result = SfResult.Ignore;
							}

							// Outcomes on success: processFurther pushes the folder so its
							// children are merged later, and that folder notifies its parent when
							// it finishes. Otherwise a folder present both remotely and locally is
							// saved up to date, and any other case, such as a deleted folder, just
							// notifies the parent.
							if (result == SfResult.Success)
							{
								if (processFurther)
								{
									trace.Log(FunctionTraceLevel.Detailed, "Adding to _folderQueue: folder '{0}'", fileOrFolder.LocalFullPath);
									_folderQueue.Push(fileOrFolder);
								}
								else if (fileOrFolder.MeldaRixStorageExists() && fileOrFolder.LocalStorageExists())
								{
									SaveFolderChildrenUpToDate(fileOrFolder);
								}
								else
								{
									NotifyParentOfSuccessfulChildUpdate(fileOrFolder);
								}
							}
							else
							{
								// A failed folder does not notify its parent, which leaves the
								// parent's counter above zero for this pass.
								trace.Error("Folder '{0}' failed to sync. Result = {1}.  Ignoring.", fileOrFolder.LocalFullPath, result);
							}

						}
						else
						{
							// Two layers: the inner catches turn each exception from
							// DispatchFileHandler into a result, and the outer ones cover the code
							// after it. SyncJobHaltedException is rethrown by both so a halt ends
							// the walk.
							try
							{
								try
								{
									result = DispatchFileHandler(fileOrFolder);
								}
								catch (SyncJobHaltedException)
								{
									throw;
								}
								catch (PathTooLongException ex)
								{
									trace.Error(string.Format("Failed with path length error, ignoring file {0}", fileOrFolder.LocalFullPath));
									trace.Except(ex);
									// As for folders, the parent is notified so its counter can
									// still reach zero.
									NotifyParentOfSuccessfulChildUpdate(fileOrFolder);
									_syncEngineService.AddErrorToGlobalPrime(fileOrFolder, FileErrorCode.TargetPathOrFileNameTooLong);
									result = SfResult.Ignore;
								}
								catch (Exception e )
								{
									trace.Error("DispatchFile:  File '{0}' failed with exception.  Skip to the next file.", fileOrFolder.LocalFullPath);
									trace.Except(e);
									// Any other exception is turned into Disconnected, and the
									// walk goes on with the next item.
									result = SfResult.Disconnected;
								}

								if (result != SfResult.Success)
								{
									trace.Log("File '{0}' failed to sync. Result = {1}.  Ignoring.", fileOrFolder.LocalFullPath, result);
								}

							}
							catch (SyncJobHaltedException ex)
							{
								throw ex;
							}
							catch (Exception e) 
							{
								trace.Error("File '{0}' failed with exception.  Skip to the next file.", fileOrFolder.LocalFullPath);
								trace.Except(e);
							}

						}
					}
					catch (PathTooLongException ex)
					{
						trace.Except(ex);
						trace.Error("PathTooLongException => attempt to recover by skipping to next file or folder.");
						_syncEngineService.AddErrorToGlobalPrime(folder, FileErrorCode.TargetPathOrFileNameTooLong);
						// result left undefined here attempting to recover by skipping to the next file or folder.
					}
				}
			}
			trace.Exit();
			// Per-item and per-folder failures are not reported here; they appear only as global
			// errors, overlays and log entries.
			return SfResult.Success;
		}

		/// <summary>
		/// 	Determines what to do with the folder by checking the existence of the 3 components:
		/// 		a. MeldaRix remote folder
		/// 		b. Local folder
		/// 		c. Prime folder 
		/// 
		///		There are 8 possible combinations. 
		///		-------------------------------------------------
		///		| MeldaRix | Local | Prime |  Action 
		///		-------------------------------------------------
		///		|    X      |  _    |  _    |  1/8   Folder created, add to prime
		///		|    _      |  X    |  _    |  2/8   Folder created, add to SF
		///		|    _      |  _    |  X    |  3/8   Folder deleted both locally and on MeldaRix, remove from prime
		///		|    X      |  X    |  _    |  4/8   Ambiguous, previous application crash/interupt
		///		|    X      |  _    |  X    |  5/8   Folder deleted locally, delete from MeldaRix and prime
		///		|    _      |  X    |  X    |  6/8   Folder deleted remotely, delete locally and from prime
		///		|    X      |  X    |  X    |  7/8   Folder exists both remote and local, update timestamp on prime
		///		
		///		7/8 is the best case, only one we can ignore
		///		
		/// </summary>
		/// <returns>Status</returns>
		private SfResult DispatchFolderHandler(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			// Defaults to true; when none of the three sides exists, no branch below runs and the
			// caller sees Success with processFurther still true.
			processFurther = true;

			// One folder exists out of 3 categories, code is arranged by the different situations
			if (folder.MeldaRixStorageExists() && !folder.LocalStorageExists() && !folder.PrimeStorageExists())
			{
				result = FolderRemoteNotLocalNotPrime(folder, out processFurther, bCloudCheckOptimization);
			}
			else if (!folder.MeldaRixStorageExists() && folder.LocalStorageExists() && !folder.PrimeStorageExists())
			{
				result = FolderNotRemoteLocalNotPrime(folder, out processFurther, bCloudCheckOptimization);
			}
			else if (!folder.MeldaRixStorageExists() && !folder.LocalStorageExists() && folder.PrimeStorageExists())
			{
				result = FolderNotRemoteNotLocalPrime(folder, out processFurther, bCloudCheckOptimization);
			}
			else if (folder.MeldaRixStorageExists() && folder.LocalStorageExists() && !folder.PrimeStorageExists())
			{
				result = FolderRemoteLocalNotPrime(folder, out processFurther, bCloudCheckOptimization);
			}
			else if (folder.MeldaRixStorageExists() && !folder.LocalStorageExists() && folder.PrimeStorageExists())
			{
				result = FolderRemoteNotLocalPrime(folder, out processFurther, bCloudCheckOptimization);
			}
			else if (!folder.MeldaRixStorageExists() && folder.LocalStorageExists() && folder.PrimeStorageExists())
			{
				result = FolderNotRemoteLocalPrime(folder, out processFurther, bCloudCheckOptimization);
			}
			else if (folder.MeldaRixStorageExists() && folder.LocalStorageExists() && folder.PrimeStorageExists())
			{
				result = FolderRemoteLocalPrime(folder, out processFurther, bCloudCheckOptimization);
			}

			trace.Exit();

			return result;
		}

		// MeldaRix folder exists and not exists local or in Prime
		private SfResult FolderRemoteNotLocalNotPrime(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			processFurther = true;
			
			// Local: Directory.CreateDirectory - SF: exists - Prime: DB.UpdateFolder
			trace.Log(FunctionTraceLevel.Normal, "| X | _ | _ | Creating local folder '{0}'", folder.LocalFullPath);
			DirectoryInfo directoryInfo;
			// CanDownload is nullable; only an explicit false blocks creation, while null is
			// treated as downloadable.
			if (folder.MeldaRixDirEnt.CanDownload == false && !Settings.Policy.AllowPassthroughFolders)
			{
				trace.Log(FunctionTraceLevel.Normal, "Folder '{0}' is view-only; skipping local folder creation", folder.LocalFullPath);
				processFurther = false;
				trace.Exit();
				return SfResult.Success;
			}

			result = CreateLocalFolder(folder.LocalFullPath, folder.MeldaRixDirEnt, out directoryInfo);
			if (result != SfResult.Success)
			{
				_job.Overlays.Set(folder.LocalFullPath, Overlay.Error);
				trace.Exit();
				return result;
			}
			// Attaching the DirectoryInfo makes the entry local too, so the prime write below can
			// read its write time.
			folder.Add(folder.MeldarixParentId, directoryInfo);

			trace.Log(FunctionTraceLevel.Normal, "| X | _ | _ | Updating prime for folder '{0}'", folder.LocalFullPath);
			// Stores the prior ProgenyEditDate, 0 here because there was no prime record, so the
			// folder is not treated as up to date until its children finish.
			result = SaveFolderLastKnownInfo(folder);
			trace.Exit();
			return result;
		}

		// local exists and not exists MeldaRix or in Prime
		private SfResult FolderNotRemoteLocalNotPrime(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			processFurther = true;
			// Stale prime database files inside the folder, for example from an earlier synced
			// folder with the same name, are deleted before anything is recorded so they cannot be
			// reused.
			folder.LocalFullPath.DeleteAllPrimeDbFiles();

			// Local: exists - SF: API.CreateFolderIfNecessary - Prime: DB.UpdateFolder
			trace.Log(FunctionTraceLevel.Normal, "| _ | X | _ | Creating SF folder '{0}'", folder.LocalFullPath);
			Obrotro.MeldaRix.Services.DirectoryEntry4 meldarixFolder;
			result = CreateMeldaRixFolder(folder, out meldarixFolder);
			if (result != SfResult.Success)
			{
				trace.Exit();
				return result;
			}
			folder.Add(meldarixFolder);

			trace.Log(FunctionTraceLevel.Normal, "| _ | X | _ | Updating prime for folder '{0}'", folder.LocalFullPath);
			result = SaveFolderLastKnownInfo(folder);
			trace.Exit();

			return result;
		}

		// MeldaRix and local not exists, but in Prime
		private SfResult FolderNotRemoteNotLocalPrime(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			processFurther = true;

			// Prime: Folder is not synced anymore, delete from DB

			processFurther = false;

			// Remove folder from prime
			trace.Log(FunctionTraceLevel.Normal, "| _ | _ | X | Removing folder '{0}' from prime", folder.LocalFullPath);
			result = RemoveFolderFromPrimeDatabase(folder);
			trace.Exit();
			return result;
		}

		// local exists and Prime, but not MeldaRix
		private SfResult FolderNotRemoteLocalPrime(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			processFurther = true;
			
			// Trash the folder to the user's recycle bin
			trace.Log(FunctionTraceLevel.Normal, "| _ | X | X | Trashing folder '{0}'", folder.LocalFullPath);
			// The folder is marked as being written for the whole trash-and-forget step.
			using (new UnderConstructionState(_underConstruction, folder.LocalFullPath))
			{
				var moveResult = _shell.MoveFileToRecycleBinOrDelete(folder.LocalFullPath, true);
				if (moveResult != SfResult.Success)
				{
					trace.Error(String.Format("Failed to move folder '{0}' to RecycleBin, Error: {1}.", folder.LocalFullPath, moveResult));
					trace.Exit();
					return moveResult;
				}

				trace.Log(FunctionTraceLevel.Normal, String.Format("| _ | X | X | Removing folder '{0}' from prime", folder.LocalFullPath));
				result = RemoveFolderFromPrimeDatabase(folder);
			}

			processFurther = false;
			trace.Exit();
			return result;
		}

		// MeldaRix and Prime exist, but local not.
		private SfResult FolderRemoteNotLocalPrime(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			processFurther = true;

			// Delete SF folder
			try
			{
				FileSystemObjectType? localPathType = GetFileSystemObjectType(folder.LocalFullPath);

				if (localPathType == null)
				{
					// Only an explicit false blocks the remote delete; null permission falls
					// through to the delete.
					if (folder.MeldaRixDirEnt.CanDeleteCurrentItemRemotely == false)
					{
						if (folder.MeldaRixDirEnt.CanDownload == false && !Settings.Policy.AllowPassthroughFolders)
						{
							trace.Log(FunctionTraceLevel.Normal, "Folder '{0}' is view-only; skipping local folder creation; removing folder from prime", folder.LocalFullPath);
							processFurther = false;
							result = RemoveFolderFromPrimeDatabase(folder);
							return result;
						}
						DirectoryInfo directoryInfo;
						result = CreateLocalFolder(folder.LocalFullPath, folder.MeldaRixDirEnt, out directoryInfo);
						if (result != SfResult.Success)
						{
							return result;
						}
						folder.Add(folder.MeldarixParentId, directoryInfo);

						trace.Log(FunctionTraceLevel.Normal, "| X | _ | X | Updating prime for folder '{0}'", folder.LocalFullPath);
						result = SaveFolderLastKnownInfo(folder);
						// processFurther stays true, so the re-created folder's children are
						// downloaded in the same pass.
						_syncEngineService.AddNotificationToGlobalPrime(folder.LocalFullPath, folder.MeldarixFileId, NotificationCode.DeletedByOwner);

						return result;
					}

					processFurther = false;
					trace.Log(FunctionTraceLevel.Normal, "| X | _ | X | Deleting SF folder '{0}'", folder.LocalFullPath);
					// The prime record is removed only after the remote delete succeeds, so a
					// failed delete is tried again on the next pass.
					result = DeleteMeldaRixFolder(folder);
					if (result != SfResult.Success)
					{
						return result;
					}

					trace.Log(FunctionTraceLevel.Normal, "| X | _ | X | Removing folder '{0}' from prime", folder.LocalFullPath);
					result = RemoveFolderFromPrimeDatabase(folder);
					return result;
				}

				trace.Log(FunctionTraceLevel.Normal, "| X | _ | X | Unexpected local folder '{0}'", folder.LocalFullPath);
				return result;
			}
			finally
			{
				trace.Exit();
			}
		}

		// Exist in MeldaRix and local path, but not in Prime
		private SfResult FolderRemoteLocalNotPrime(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			processFurther = true;

			// Update DB with folder create time
			trace.Log(FunctionTraceLevel.Normal, "| X | X | _ | Updating folder '{0}' in prime", folder.LocalFullPath);
			result = SaveFolderLastKnownInfo(folder);
			trace.Exit();

			return result;
		}

		/// <summary>
		/// All three sides exist; only names can differ. Names are compared with the prime name:
		/// both changed gives CloudResolutionFailure and nothing is touched; a remote rename moves
		/// the local folder; a local rename is pushed through OnRenameFile; no rename is a no-op,
		/// or a prime refresh under the shortcut. processFurther stays true, so on success the
		/// children are compared next.
		/// </summary>
		private SfResult FolderRemoteLocalPrime(StorageFile folder, out bool processFurther, bool bCloudCheckOptimization = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = SfResult.Success;
			processFurther = true;

			bool remoteNameChanged = !folder.MeldaRixDirEnt.FileName.LocalFileNamesEqual(folder.PrimeFolder.FileName);
			bool localNameChanged = !folder.LocalFSInfo.Name.LocalFileNamesEqual(folder.PrimeFolder.FileName);

			// if local and remote renamed, server wins
			if (localNameChanged && remoteNameChanged)
			{
				trace.Log(String.Format("Local and remote folders both renamed: old name '{0}', new local name '{1}', new remote name '{2}'", folder.PrimeFolder.FileName, folder.LocalFSInfo.Name, folder.MeldaRixDirEnt.FileName));
				// Neither side is renamed; the caller logs the failure and neither descends into
				// the folder nor notifies its parent.
				return SfResult.CloudResolutionFailure;
			}

			if (remoteNameChanged)
			{
				trace.Log(String.Format("Remote folder renamed {0} -> {1}, will rename local", folder.PrimeFolder.FileName, folder.MeldaRixDirEnt.FileName));
				// Filename on SF already in final Normalization Form C format
				string SFFolderNormalized = folder.MeldaRixDirEnt.FileName.NormalizeStringToComposed();
				try
				{
					string parentDirPath = Path.GetDirectoryName(folder.LocalFullPath);
					string newFolderPath = Path.Combine(parentDirPath, SFFolderNormalized);
					// The limit is exclusive: with MaxFolderLength 248, a new path of exactly 248
					// characters is already refused.
					if (newFolderPath.Length >= Settings.FileSystem.MaxFolderLength)
					{
						trace.Error(String.Format("Unable to rename folder '{0}' to new name '{1}', new folder path is too long;", folder.LocalFullPath, SFFolderNormalized));
						_syncEngineService.AddErrorToGlobalPrime(folder, FileErrorCode.TargetPathOrFileNameTooLong);
						trace.Exit();
						return SfResult.Ignore;
					}
					using (new UnderConstructionState(_underConstruction, newFolderPath))
					{
						trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | X |  Moving folder '{0}' to '{1}'", folder.LocalFullPath, SFFolderNormalized));
						// The move comes first; if it throws, nothing below has run, so prime,
						// overlays and dashboard still match the old path.
						Directory.Move(folder.LocalFullPath, newFolderPath);
					}
					// Prime records and overlays are keyed by path, so they are renamed from the
					// old full path to the new name; checkout records for the folder are cleared
					// rather than moved.
					_prime.Rename(folder.LocalFullPath, SFFolderNormalized);
					_job.Overlays.Rename(folder.LocalFullPath, SFFolderNormalized);
					_dashboard.CICO.ClearCheckOutStateForFolder(folder.LocalFullPath);
					_shell.NotifyShellOfFolderRename(folder.LocalFullPath, newFolderPath);
					// The entry is re-pointed at the new directory so the children merged later
					// use the new path.
					folder.Add(folder.MeldarixParentId, new DirectoryInfo(newFolderPath));
				}
				catch (Exception ex)
				{
					trace.Error("Unable to rename local folder from '{0}' to new name '{1}';\n{2}", folder.PrimeFolder.FileName, SFFolderNormalized, ex.Message);
					trace.Exit();
					return SfResult.CloudResolutionFailure;
				}

				trace.Log(FunctionTraceLevel.Normal, "| X | X | X | Updating prime for folder '{0}'", SFFolderNormalized);
				result = SaveFolderLastKnownInfo(folder);
			}
			else if (localNameChanged)
			{
				trace.Log(String.Format("Local folder renamed {0} -> {1}, will rename remote", folder.PrimeFolder.FileName, folder.LocalFSInfo.Name));
				string localFolderPath = Path.GetDirectoryName(folder.LocalFullPath);
				string oldPath = Path.Combine(localFolderPath, folder.PrimeFolder.FileName);
				string newPath = Path.Combine(localFolderPath, folder.LocalFSInfo.Name);
				// The old path is rebuilt from the prime name, because LocalFullPath already has
				// the new local name.
				result = OnRenameFile(oldPath, newPath);
			}
			else
			{
				if (bCloudCheckOptimization)
				{
					trace.Log(FunctionTraceLevel.Normal, $"| X | X | X |(bCloudCheckOptimization) Updating prime for folder '{folder.LocalFullPath}'; will process further");
					// Writes prime with the prior ProgenyEditDate kept, so the server's new date
					// is stored only by SaveFolderChildrenUpToDate once every child completes.
					result = SaveFolderLastKnownInfo(folder);
				}
				else
				{
					trace.Log(FunctionTraceLevel.Special, "| X | X | X | no-op for folder '{0}'", folder.LocalFullPath);
				}
			}

			trace.Exit();

			return result;
		}

		/// <summary>
		/// 	Determines what to do with the file by checking the existence of the 3 components:
		/// 		a. MeldaRix remote file
		/// 		b. Local file
		/// 		c. Prime file 
		/// 
		///		There are 8 possible combinations. 
		///		-------------------------------------------------
		///		| MeldaRix | Local | Prime |  Action 
		///		-------------------------------------------------
		///		|    X      |  _    |  _    |  1/8   New file from server, download
		///		|    _      |  X    |  _    |  2/8   New file locally, upload
		///		|    _      |  _    |  X    |  3/8   Nothing to do?
		///		|    X      |  X    |  _    |  4/8   Ambiguous, previous application crash/interupt
		///		|    X      |  _    |  X    |  5/8   File deleted locally, delete from MeldaRix and prime
		///		|    _      |  X    |  X    |  6/8   File deleted remotely, delete locally and from prime
		///		|    X      |  X    |  X    |  7/8   File deleted both locally and on MeldaRix, remove from prime
		///		|    X      |  X    |  X    |  8/8   File exists both remote and local, take with latest timestamps
		///		
		///		8/8 is the best case, only one we can ignore
		/// </summary>
		/// <returns>Status</returns>
		private SfResult DispatchFileHandler(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Detailed, "File '{0}'", file.LocalFullPath);

			// Handlers leave overlayState Normal when no transfer starts, set TransferInProgress
			// when one is queued, and set it to null when the item is gone and overlays must not
			// be touched.
			SfResult result = SfResult.Success;

			bool remoteExists = file.MeldaRixStorageExists();
			bool localExists = file.LocalStorageExists();
			bool primeExists = file.PrimeStorageExists();
			SfFileState? overlayState = SfFileState.Normal;

			try
			{
				// One file exists out of 3 categories, code is arranged by the different situations
				if (remoteExists && !localExists && !primeExists)
				{
					// Remote-only file: a new remote file, downloaded.
					result = FileRemoteNotLocalNotPrime(file, ref overlayState);
				}
				else if (!remoteExists && localExists && !primeExists)
				{
					// Local-only file: a new local file, uploaded.
					result = FileNotRemoteLocalNotPrime(file, ref overlayState);
				}
				else if (!remoteExists && !localExists && primeExists)
				{
					// Prime-only file: gone on both sides, so only the record is dropped.
					result = FileNotRemoteNotLocalPrime(file, ref overlayState);
				}
				else if (remoteExists && localExists && !primeExists)
				{
					// Both sides present with no prime record: settled by comparing content.
					result = FileRemoteLocalNoPrime(file, ref overlayState);
				}
				else if (remoteExists && !localExists && primeExists)
				{
					// Missing locally: deleted locally, or to be restored.
					result = FileRemoteNotLocalPrime(file, ref overlayState);
				}
				else if (!remoteExists && localExists && primeExists)
				{
					// Missing remotely: deleted remotely, or edited locally since.
					result = FileNotRemoteLocalPrime(file, ref overlayState);
				}
				else if (remoteExists && localExists && primeExists)
				{
					// All three present: the full three-way comparison.
					result = FileRemoteLocalPrime(file, ref overlayState);
				}
			}
			catch (Exception ex)
			{
				// Only an IOException on a file another process has locked becomes
				// Error_SharingViolation with a TargetFileIsLocked error; every other exception
				// goes on to RunSyncFromQueue's per-file catch.
				if (ex is IOException && FileUpload.IsFileLocked(file.LocalFullPath))
				{
					trace.Error($"'{file.LocalFullPath}' is locked by another process.");

					_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.TargetFileIsLocked);

					result = SfResult.Error_SharingViolation;
				}
				else
				{
					throw;
				}
			}

			// After a successful handler with a non-null state, checkout state is taken from the
			// remote lock owner. Not checked out: the CICO record is cleared, read-only is removed
			// and the overlay follows the state. Checked out: the record is saved. A Normal state
			// then shows CheckedOut, plus read-only when others hold the lock, while a queued
			// transfer keeps its transfer overlay.
			if ((result == SfResult.Success) && overlayState.HasValue)
			{
				SFCheckedOutState checkoutState = GetCheckoutStatusFromCloud(file);
				if (checkoutState == SFCheckedOutState.NotCheckedOut)
				{
					_dashboard.CICO.ClearCheckOutState(file.LocalFullPath);
					(file.LocalFSInfo as FileInfo).TryRemoveReadOnly();
					_job.Overlays.Set(file.LocalFullPath, overlayState.Value.ToOverlay());
				}
				else
				{
					SaveCheckoutStateToDb(file.LocalFullPath, checkoutState, file.MeldaRixDirEnt?.FileLockDetails?.ExpirationUtcDateTime, GetFileLockId(file));

					if (overlayState == SfFileState.Normal)
					{
						// No transfer will occur, still need to set status on overlay
						_job.Overlays.Set(file.LocalFullPath, Overlay.CheckedOut);
						if (checkoutState == SFCheckedOutState.CheckedOutByOthers)
						{
							(file.LocalFSInfo as FileInfo).TrySetReadOnly();
						}
					}
					else
					{
						// Transfer will occur, override overlay status with Transfer status
						_job.Overlays.Set(file.LocalFullPath, overlayState.Value.ToOverlay());
					}
				}

			}

			trace.Exit();

			return result;
		}
		
		// Exists only in Prime: neither on MeldaRix nor locally, remove from prime.
		private SfResult FileNotRemoteNotLocalPrime(StorageFile file, ref SfFileState? state)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			trace.Log(FunctionTraceLevel.Normal, "| _ | _ | X | Removing from prime '{0}'", file.LocalFullPath);
			state = null;
			SfResult result = RemoveFileFromPrimeDatabase(file);
			NotifyParentOfSuccessfulChildUpdate(file);

			trace.Exit();

			return result;
		}

		// Exists in MeldaRix only, not local and not in Prime.
		private SfResult FileRemoteNotLocalNotPrime(StorageFile file, ref SfFileState? state)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			trace.Log(FunctionTraceLevel.Normal, "| X | _ | _ | Downloading file '{0}'", file.LocalFullPath);
			// Note: local file created at the time of download
			SfResult result = QueueFileDownload(file);
			state = SfFileState.TransferInProgress;

			trace.Exit();

			return result;
		}

		// Exists locally only, not in MeldaRix and not in Prime.
		private SfResult FileNotRemoteLocalNotPrime(StorageFile file, ref SfFileState? state)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			trace.Log(FunctionTraceLevel.Normal, String.Format("| _ | X | _ | Uploading file '{0}'", file.LocalFullPath));
			SfResult result = QueueFileUpload(file);
			if (result == SfResult.Success)
			{
				state = SfFileState.TransferInProgress;
			}

			trace.Exit();

			return result;
		}

		// Exists in MeldaRix and Prime, but not local.
		private SfResult FileRemoteNotLocalPrime(StorageFile file, ref SfFileState? state)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			SfResult result = SfResult.Success;
			FileSystemObjectType? localPathType = GetFileSystemObjectType(file.LocalFullPath);
			if (localPathType == null)
			{
				// case 1: There is no local file or folder
				// act 1) 
				// if the user can delete this file from remote download it else delete the remote file
				// and remove the file from the prime database

				if (file.MeldaRixDirEnt.CanDeleteCurrentItemRemotely == false)
				{
					trace.Log(FunctionTraceLevel.Normal, $"| X | _ | X | User does not have permission to delete SF file {file.MeldaRixDirEnt.ID}, '{file.LocalFullPath}'. Downloading it from webApp");
					result = QueueFileDownload(file);
					state = SfFileState.TransferInProgress;
					_syncEngineService.AddNotificationToGlobalPrime(file.LocalFullPath, file.MeldarixFileId, NotificationCode.DeletedByOwner);
					return result;
				}

				if (GetCheckoutStatusFromCloud(file) != SFCheckedOutState.CheckedOutByOthers)
				{
					// The remote file was renamed since; deleting it by ID could remove a file the
					// local side never knew under that name, so the method returns Success and
					// leaves remote and prime untouched.
					if (!file.Name.LocalFileNamesEqual(file.MeldaRixDirEnt.FileName))
					{
						trace.Log("Remote name {0} differs from local {1}. Skipping...", file.MeldaRixDirEnt.FileName, file.Name);
						return SfResult.Success;
					}

					trace.Log(FunctionTraceLevel.Normal, "| X | _ | X | Deleting from SF {0}, '{1}'", file.MeldaRixDirEnt.ID, file.LocalFullPath);
					
					bool deleteResult = false;
					_apiHelper.Invoke(() =>
					{
						deleteResult = _apiHelper.API.DeleteFile(file.MeldaRixDirEnt.ID);

					}, true);

					// An access-denied delete is turned into a download, with the notification
					// chosen by a second checkout check; other API failures, or a delete returning
					// false, end as OperationFailed with a global error.
					if (!_apiHelper.Success && _apiHelper.Result == SfResult.Error_AccessDenied)
					{
						trace.Log($"DeleteFile() file '{file.LocalFullPath}', ID {file.MeldaRixDirEnt.ID} failed with code {_apiHelper.ErrorCode}. {_apiHelper.ErrorMessage}");
						if (GetCheckoutStatusFromCloud(file) == SFCheckedOutState.CheckedOutByOthers)
						{
							trace.Log(FunctionTraceLevel.Normal, $"| X | _ | X | File is checked out by others. Downloading it from webApp. Id: {file.MeldaRixDirEnt.ID}, local path: '{file.LocalFullPath}'");
							_syncEngineService.AddNotificationToGlobalPrime(file.LocalFullPath, file.MeldarixFileId, NotificationCode.CheckedOutByOthers);
						}
						else
						{
							trace.Log(FunctionTraceLevel.Normal, $"| X | _ | X | User does not have permission to delete SF file {file.MeldaRixDirEnt.ID}, '{file.LocalFullPath}'. Downloading it from webApp");
							_syncEngineService.AddNotificationToGlobalPrime(file.LocalFullPath, file.MeldarixFileId, NotificationCode.DeletedByOwner);
						}

						result = QueueFileDownload(file);
						state = SfFileState.TransferInProgress;

						return result;
					}
					else if (!_apiHelper.Success)
					{
						_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.FailedToRenameFile);
						trace.Error($"API.DeleteFile() file '{file.LocalFullPath}', ID {file.MeldaRixDirEnt.ID} failed with code {_apiHelper.ErrorCode}. {_apiHelper.ErrorMessage}");
						trace.Exit();
						return SfResult.OperationFailed;
					}
					else if (deleteResult == false)
					{
						_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.FailedToRenameFile);
						trace.Error($"Failed to API.DeleteFile() file '{file.LocalFullPath}', ID {file.MeldaRixDirEnt.ID}. Returned false");
						trace.Exit();
						return SfResult.OperationFailed;
					}
					else
					{
						// Any transfer still queued for this path is cancelled once the remote
						// delete has succeeded.
						CancelTransfersForDeletedFile(file.LocalFullPath);
					}
				}
				else
				{
					trace.Log(FunctionTraceLevel.Normal, $"| X | _ | X | File is checked out by others. Downloading it from webApp. Id: {file.MeldaRixDirEnt.ID}, local path: '{file.LocalFullPath}'");
					result = QueueFileDownload(file);
					state = SfFileState.TransferInProgress;
					_syncEngineService.AddNotificationToGlobalPrime(file.LocalFullPath, file.MeldarixFileId, NotificationCode.CheckedOutByOthers);
					return result;
				}

				trace.Log(FunctionTraceLevel.Normal, "| X | _ | X | Removing from prime '{0}'", file.LocalFullPath);
				result = RemoveFileFromPrimeDatabase(file);
				NotifyParentOfSuccessfulChildUpdate(file);
			}
			else
			{
				trace.Log(FunctionTraceLevel.Normal, "| X | _ | X | Unexpected local file {0}, '{1}'", file.MeldaRixDirEnt.ID, file.LocalFullPath);
			}
			state = null;
			trace.Exit();
			return result;
		}

		/// <summary>
		/// Cancels a queued transfer for the path if there is one; a false result means none was
		/// found and is only not logged.
		/// </summary>
		private void CancelTransfersForDeletedFile(string deletedFilePath)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			try
			{
				if (_transferQueue.CancelTransfer(deletedFilePath))
				{
					trace.Log(FunctionTraceLevel.Normal, String.Format("Cancelled a transfer from {0}", deletedFilePath));
				}
			}
			finally
			{
				trace.Exit();
			}
		}

		// Exists in local path and Prime, but not in MeldaRix
		private SfResult FileNotRemoteLocalPrime(StorageFile file, ref SfFileState? state)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			SfResult result;
			if (file.LocalFSInfo.LastWriteTimeUtc.Ticks.UtcTicksEqual(file.PrimeFile.LocalDateUtcTicks)) // the file is "pristine" 
			{
				// File is on DISK and Prime 
				// case 2:  Shouldn't ever happen, file was previously uploaded.  
				// The user must have removed the file from MeldaRix, otherwise we
				// have no way to determine if the file should be uploaded or deleted
				// based on the timestamps.
				// act 2) 
				// 1. delete the local file since the remote file was deleted
				// 2. remove file from prime database
				using (new UnderConstructionState(_underConstruction, file.LocalFullPath))
				{

					trace.Log(FunctionTraceLevel.Normal, String.Format("| _ | X | X | (Local == Prime) Trashing file '{0}'", file.LocalFullPath));
					// Queued transfers are cancelled before trashing so none of them recreates the
					// file.
					CancelTransfersForDeletedFile(file.LocalFullPath);
					var moveResult = _shell.MoveFileToRecycleBinOrDelete(file.LocalFullPath, false);

					if (moveResult != SfResult.Success)
					{
						// A locked file gets TargetFileIsLocked, any other failure
						// FailedToDeleteFile; in both cases prime is kept, so the next pass tries
						// again.
						if (moveResult == SfResult.Error_SharingViolation)
						{
							trace.Error(String.Format("| _ | X | X | '{0}' is locked by another process.", file.LocalFullPath));
							_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.TargetFileIsLocked);
						}
						else
						{
							trace.Error(String.Format("| _ | X | X | Failed to move file '{0}' to RecycleBin, Error: {1}.", file.LocalFullPath, moveResult));
							_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.FailedToDeleteFile);
						}

						trace.Exit();
						return moveResult;
					}

					trace.Log(FunctionTraceLevel.Normal, String.Format("| _ | X | X | (Local == Prime) Removing from prime '{0}'", file.LocalFullPath));
					result = RemoveFileFromPrimeDatabase(file);
					NotifyParentOfSuccessfulChildUpdate(file);
					state = null;

				}
			}
			else
			{	// File is different from Prime
				trace.Log(FunctionTraceLevel.Normal, String.Format("| _ | X | X | (Local != Prime) Uploading file '{0}'", file.LocalFullPath));

				result = QueueFileUpload(file);
				if (result == SfResult.Success)
				{
					state = SfFileState.TransferInProgress;
				}
			}

			trace.Exit();

			return result;
		}

		/// <summary>
		/// Hashes the local file's content with MD5 through the MD5HashGenerator wrapper; callers
		/// compare the result with remote hashes while ignoring case.
		/// </summary>
		private string CalculateLocalFileHash(string filepath)
		{
			var hashGen = new MD5HashGenerator(new FileStreamWrapper());
			return hashGen.GetStringFromFile(filepath);
		}

		// MeldaRix, local and Prime exist
		// To test: 1). Windows set system date back assume another office or version has touched the file
		// 2) send large file in beta without modifying the file, there is a race condition because the PrimeDate hasn't been set yet.
		// small files likely write the primedate before downloading takes place.
		// Action is to see if the remote is newer than local then copy the local file to .Conflict for user to make choice
		// Remote is much more likely to be in conflict because a user can sign in from another machine making changes with
		// only letting windows Sync client know about the changes.  Local can make changes while MeldaRix is up and
		// creating version history.  We will need element of Eventual Consistency by examing the local area and taking
		// latest of the entire folder and child folders for bookkeeping
		private SfResult FileRemoteLocalPrime(StorageFile file, ref SfFileState? state)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			SfResult result;

			var localFile = file.LocalFSInfo as FileInfo;
			// Refreshed so the size and write time used below come from disk and not from the time
			// the entry was merged.
			localFile?.Refresh();

			if (localFile == null || !localFile.Exists)
			{
				trace.Error(String.Format("Bad FileInfo or file no longer exists {0}", file.LocalFullPath));
				trace.Exit();
				return SfResult.FileNotFound;
			}

			// Is this is a checkout "update" in which the cloud version becomes upgraded without changing the content
			// in this case, queue local file for download (we don't want to re-upload the file since we have the latest content)
			var primeLocalDateUtcTicks = file.PrimeFile.LocalDateUtcTicks;
			// A prime record whose local time is the marker from GetMagicCheckoutHackDateTime, as
			// written by SaveCheckedOutFileForDownload, is downloaded without comparing content.
			if (primeLocalDateUtcTicks == SFSUtils.GetMagicCheckoutHackDateTime().Ticks)
			{
				trace.Log(FunctionTraceLevel.Normal, "| X | X | X | CICO - Recovering the version from cloud: Downloading file '{0}'", file.LocalFullPath);
				result = QueueFileDownload(file);
				state = SfFileState.TransferInProgress;
				trace.Exit();
				return result;
			}

			// Passing null makes LocalFileChanged look the prime record up again by full path.
			bool isLocalChanged = LocalFileChanged(localFile, null);
			// The remote side counts as changed when its hash differs from the stored one,
			// ignoring case.
			bool isRemoteHashChanged = !string.Equals(file.MeldaRixDirEnt.Hash, file.PrimeFile.Hash, StringComparison.OrdinalIgnoreCase);
			// May hash the local file; see LocalRemoteFileContentSame for the order of cheaper
			// checks it tries first.
			bool localAndRemoteSame = LocalRemoteFileContentSame(file.LocalFullPath, localFile, file.MeldaRixDirEnt, file.PrimeFile);
			bool remoteNameChanged = !file.MeldaRixDirEnt.FileName.LocalFileNamesEqual(file.PrimeFile.FileName);
			bool localNameChanged = !file.LocalFSInfo.Name.LocalFileNamesEqual(file.PrimeFile.FileName);

			if (localNameChanged && remoteNameChanged)
			{
				// Both sides renamed to the same name: only prime is brought up to date and the
				// parent is notified.
				if (file.MeldaRixDirEnt.FileName.LocalFileNamesEqual(file.LocalFSInfo.Name))
				{
					trace.Log(String.Format("Local and remote files renamed, updating history: old name '{0}', new name '{1}'", file.PrimeFile.FileName, file.MeldaRixDirEnt.FileName));
					SaveFileLastKnownInfo(file);
					trace.Exit();
					return SfResult.Success;
				}

				trace.Log(FunctionTraceLevel.Normal, String.Format("[Conflict]: Local and remote files both renamed: old name '{0}', new local name '{1}', new remote name '{2}'", file.PrimeFile.FileName, file.LocalFSInfo.Name, file.MeldaRixDirEnt.FileName));

				trace.Exit();
				string newFilename;
				// Different new names: a decorated copy of the local file is made next to it, and
				// the original is neither renamed nor compared further here.
				return ResolveSyncConflictAtLocal(file, out newFilename);
			}

			if (localNameChanged)
			{
				trace.Log(String.Format("Local file renamed '{0}' -> '{1}'", file.PrimeFile.FileName, file.LocalFSInfo.Name));
				string localFolderPath = Path.GetDirectoryName(file.LocalFullPath);
				string oldPath = Path.Combine(localFolderPath, file.PrimeFile.FileName);
				string newPath = Path.Combine(localFolderPath, file.LocalFSInfo.Name);
				// A local-only rename is pushed to the server; content is not compared in this
				// pass.
				result = OnRenameFile(oldPath, newPath);

				trace.Exit();
				return result;
			}

			if (remoteNameChanged)
			{
				trace.Log(String.Format("Remote file renamed '{0}' -> '{1}'", file.PrimeFile.FileName, file.MeldaRixDirEnt.Name));
				string fileAt = file.LocalFSInfo.FullName;
				string renameTo = Path.Combine(Path.GetDirectoryName(fileAt), file.MeldaRixDirEnt.Name); // don't normalize here, will be done in OnRenameFile
				trace.Log(String.Format("Attempting local rename '{0}' -> '{1}'", fileAt, renameTo));
				bool destinationFileAlreadyExists = File.Exists(renameTo);

				// A conflict exists when a directory already has the target name, or a file there
				// has content that differs from the remote hash; the local copy is then kept under
				// a decorated name.
				if ((destinationFileAlreadyExists && !string.Equals(CalculateLocalFileHash(renameTo), file.MeldaRixDirEnt.Hash, StringComparison.OrdinalIgnoreCase)) || Directory.Exists(renameTo))
				{
					trace.Log(FunctionTraceLevel.Normal, "[Conflict]: Already a file or folder with that name, trying conflict resolution");
					trace.Exit();
					string newFilename;
					return ResolveSyncConflictAtLocal(file, out newFilename);
				}

				try
				{
					// A file already at the target with the remote hash means the content is
					// already there under the new name, so the old-named copy is deleted instead
					// of moved.
					if (destinationFileAlreadyExists)
					{
						// Non-clean state: local-remote are not the same, but exist local and in prime database
						// Recovering by deleting old local file. It may have been download to existing path but prime DB wasn't updated yet.
						// A success in deleting the existing local file means that file won't be uploaded
						localFile.Delete();
						trace.Log("Local file already exists but has same content, deleted old local file and continuing with new name local file");
					}
					else
					{
						using (new UnderConstructionState(_underConstruction, fileAt))
						using (new UnderConstructionState(_underConstruction, renameTo))
						{
							localFile.MoveTo(renameTo);
						}
						trace.Log("Rename succeeded");
					}
					// From here on the entry, prime, dashboard lists, checkout records and
					// overlays all point at the new path.
					localFile = new FileInfo(renameTo);
					file.Add(file.MeldarixParentId, localFile);
					_prime.Rename(fileAt, file.MeldaRixDirEnt.Name);
					// This workaround is a 360 degree thing, Dashboard really outta have the 
					// full updated list, and not require special case update for case rename
					_dashboard.RecentFiles.RenameFile(fileAt, renameTo, localFile.CreationTimeUtc);
					_dashboard.ErrorFiles.RenameFile(fileAt, renameTo);
					RenameCheckedOutFileOnDashboard(fileAt, renameTo);
					_job.Overlays.Rename(fileAt, file.MeldaRixDirEnt.Name);
					// Only the name changed on the server, so the rename alone finishes the sync;
					// with a changed hash, the content checks below run as well.
					if (!isRemoteHashChanged)
					{
						SaveFileLastKnownInfo(file);
						trace.Exit();
						return SfResult.Success;
					}
				}
				catch (Exception e)
				{
					trace.Error("Rename failed");
					trace.Except(e);
					trace.Exit();
					return SfResult.Failure;
				}
			}

			// Content matches. Prime is left alone only when the file is unchanged, its ID matches
			// and a StreamId is already stored; otherwise prime is rewritten, which also notifies
			// the parent. Both routes notify the parent.
			if (localAndRemoteSame)
			{
				if (
						//file was just downloaded, the file size is the same, but ctime is old
						isLocalChanged == false &&
						//id of the file is the same
						string.Equals(file.MeldarixFileId, file.PrimeFile.ID, StringComparison.OrdinalIgnoreCase) &&
						//make sure stream id is saved, or its old version of the file that doesn't have this info
						!string.IsNullOrEmpty(file.PrimeFile.StreamId))
				{
					trace.Log(FunctionTraceLevel.Verbose, $"| X | X | X | (MD5 match) Skipping prime update for file '{file}'");
					result = NotifyParentOfSuccessfulChildUpdate(file);
				}
				else
				{
					trace.Log(FunctionTraceLevel.Normal, $"| X | X | X | (MD5 match) Updating prime for file '{file}'");
					result = SaveFileLastKnownInfo(file);
				}

				// Create/update timestamps may be outdated even though the contents match (Eventual Consistency vs. Downloads)
				var createDate = file.MeldaRixDirEnt.GetCreatedDate();
				var modifiedDate = file.MeldaRixDirEnt.GetModifiedDate();
				long tickDifference = Math.Abs(file.LocalFSInfo.LastWriteTimeUtc.Ticks - modifiedDate.Ticks);

				if ((file.LocalFSInfo.CreationTimeUtc.Ticks != createDate.Ticks) || !((tickDifference).TickDifferenceIsMinor()))
				{
					// A newer local write time is kept instead of being wound back to the remote
					// one.
					if (file.LocalFSInfo.LastWriteTimeUtc.Ticks > modifiedDate.Ticks)
					{
						trace.Log(FunctionTraceLevel.Normal, $"| X | X | X | Local LastWriteTimeUtc is fresher, skipping timestamps update for '{file}'");

						return result;
					}

					bool succeeded;
					using (new UnderConstructionState(_underConstruction, file.LocalFullPath))
					{
						trace.Log(FunctionTraceLevel.Normal, $"| X | X | X | Updating timestamps for '{file}'");
						// The file is marked as being written while its times are set, so the
						// timestamp change is made under the same guard as other writes by this
						// class.
						succeeded = SFSUtils.SetFileTimeStamps(file.LocalFullPath, modifiedDate.Ticks, createDate.Ticks);
					}

					// Update prime database with the new timestamp keep in step w/ reality
					if (succeeded && Settings.Policy.PersistFileTimestamp)
					{
						// Prime gets the remote modified ticks, so the next LocalFileChanged check
						// does not see the timestamp change as a local edit.
						UpdatePrimeDatabase(file, modifiedDate.Ticks);
					}
				}

				trace.Exit();
				return result;
			}

			// Which side changed picks the action: remote only downloads, local only uploads, and
			// both or neither, with differing content, fall into the conflict branch below.
			if (isRemoteHashChanged && !isLocalChanged)
			{
				// Queue file to be downloaded
				trace.Log(FunctionTraceLevel.Normal, "| X | X | X | SF changed; local has not: Downloading file '{0}'", file.LocalFullPath);
				result = QueueFileDownload(file);
				state = SfFileState.TransferInProgress;
			}
			else if (!isRemoteHashChanged && isLocalChanged)
			{
				// Queue file to be uploaded
				trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | X | SF not changed; local has: Uploading file '{0}'", file.LocalFullPath));
				result = QueueFileUpload(file);
				if (result == SfResult.Success)
				{
					state = SfFileState.TransferInProgress;
				}
			}
			else
			{
				// Here the hashes are compared with exact, case-sensitive equality, unlike the
				// case-ignoring isRemoteHashChanged test.
				if (file.MeldaRixDirEnt.Hash == file.PrimeFile.Hash)
				{
					// Both require uploads but SF and prime hash are the same, this likely means that the file has been turned into Live Doc
					// Editing uploads in Office (docx, xlsx, ...) toggles ctime, but not the actual content.
					if (file.PrimeFile.LocalDateUtcTicks == file.LocalFSInfo.LastWriteTimeUtc.Ticks)
					{
						trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | X | SF and local both changed; timestamps same (Office use case): Uploading file '{0}'", file.LocalFullPath));
						result = QueueFileUpload(file);
						if (result == SfResult.Success)
						{
							state = SfFileState.TransferInProgress;
						}
						trace.Exit();
						return result;
					}
				}
				// With versioning, a local file equal to an older remote version is simply behind,
				// so the latest version is downloaded; any other local content is uploaded as a
				// new version.
				if (GetFolderVersionSupport(file))
				{
					if (DoesLocalMatchOlderVersionOnRemote(file))
					{
						trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | X | Downloading last remote version of '{0}' as version with the same hash as local exists remotely", file.LocalFullPath));
						result = QueueFileDownload(file);
						state = SfFileState.TransferInProgress;
						trace.Exit();
						return result;
					}
					else
					{
						trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | X | [Conflict]: SF and local both changed (folder supports file versions); Uploading file '{0}'", file.LocalFullPath));
						// SFT upload the file since the SF version will save version history
						result = QueueFileUpload(file);
						if (result == SfResult.Success)
						{
							state = SfFileState.TransferInProgress;
						}
					}
				}
				else
				{
					// SF and local both changed, rename SF version and download SF version
					string unused = string.Empty;
					trace.Log(FunctionTraceLevel.Normal, "| X | X | X | [Conflict]: SF and local both changed (folder does not support file versions): Resolving conflict on SF");
					// Without versioning, the remote file is renamed to a decorated name and the
					// local file is uploaded under the original name, so both contents are kept
					// remotely.
					result = ResolveConflictOnServerHelper(file, out unused);
					if (result != SfResult.Success)
					{
						trace.Exit();
						return result;
					}
					trace.Log(FunctionTraceLevel.Normal, "| X | X | X | [Conflict]: SF and local both changed (folder does not support file versions): Renamed SF file to '{0}'", unused);
				}
			}
			trace.Exit();

			return result;
		}

		// attempt to compare by hash, which will fail fast and move from there to time and size
		private bool LocalRemoteFileContentSame(string localPath, FileInfo local, DirectoryEntry4 remote, SFPrimeFile prime = null)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			try
			{
				trace.Log(String.Format("Comparing local and remote {0}", localPath));

				if (local.Length != remote.SizeBytes)
				{
					trace.Log(String.Format("Sizes differ: local {0} remote {1}", local.Length, remote.SizeBytes));
					return false;
				}

				if ((Math.Abs(local.LastWriteTimeUtc.Ticks - remote.ClientModifiedDateUtcTicks)).TickDifferenceIsMinor())
				{
					trace.Log(String.Format("Last modified timestamps approximately same {0}", local.LastWriteTimeUtc));
					return true;
				}

				// if and only if both timestamps are not the same continue
				if (local.Length == 0)
				{
					trace.Log("Both remote and local are 0 bytes - skip hash check, content is same");
					return true;
				}

				// only calculate hash of local file if really necessary
				string localHash = (prime == null || prime.FileSizeBytes != local.Length || prime.LocalDateUtcTicks != local.LastWriteTimeUtc.Ticks) ? CalculateLocalFileHash(localPath) : prime.Hash;

				bool result = string.Equals(localHash, remote.Hash, StringComparison.OrdinalIgnoreCase);
				if (result)
				{
					trace.Log($"Hashes same {localHash}");
				}
				else
				{
					trace.Log($"Hashes differ {localHash} {remote.Hash}");
				}

				return result;
			}
			finally
			{
				trace.Exit();
			}
		}

		// Exists in MeldaRix path and local, but not in prime DB.
		// Possible scenarios:
		// - Another instance of the Sync program added the file (most likely cause, multiple users, shared Windows Users)
		// - Files was added previously (application crash/exception/interrupt) and Prime DB was not updated/saved.
		// Resolution possibilities:
		// - If the hash matches, then we update the prime DB and do nothing else.
		// - If the hash doesn't match, then we resolve the conflict by checking our the remote
		//    file (incurs data transfer)
		private SfResult FileRemoteLocalNoPrime(StorageFile file, ref SfFileState? state)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			SfResult result = SfResult.Success;

			if (LocalRemoteFileContentSame(file.LocalFullPath, file.LocalFSInfo as FileInfo, file.MeldaRixDirEnt))
			{
				trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | _ | Local and remote files match; updating {0} in prime", file));
				result = SaveFileLastKnownInfo(file);
				trace.Exit();
				return result;
			}
			
			if (GetFolderVersionSupport(file))
			{
				if (DoesLocalMatchOlderVersionOnRemote(file))
				{
					trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | _ | Downloading last remote version of '{0}' as version with the same hash as local exists remotely", file.LocalFullPath));
					result = QueueFileDownload(file);
					state = SfFileState.TransferInProgress;
					trace.Exit();
					return result;
				}
				
				trace.Log(FunctionTraceLevel.Normal, String.Format("| X | X | _ | [Conflict]: MD5 differ (folder supports file versions); Uploading file '{0}'", file.LocalFullPath));
				// SFT upload the file since the SF version will save version history
				result = QueueFileUpload(file);
				if (result == SfResult.Success)
				{
					state = SfFileState.TransferInProgress;
				}
			}
			else
			{
				trace.Log(FunctionTraceLevel.Normal, "| X | X | _ | [Conflict]: MD5 differ: Resolving conflict");
				string newFilename = string.Empty;
				result = ResolveConflictOnServerHelper(file, out newFilename);
				if (result != SfResult.Success)
				{
					trace.Exit();
					return result;
				}
				trace.Log(FunctionTraceLevel.Normal, "| X | X | _ | [Conflict]: MD5 differ: Renamed SF file to '{0}', uploaded local file '{1}', updated prime with local", newFilename, file.LocalFullPath);
			}
			trace.Exit();
			return result;
		}

		/// <summary>
		/// Looks for the local content among older remote versions. Index 0 is skipped as the
		/// latest version. The first older version with the same size decides the answer by hash,
		/// and later same-size versions are not checked. API failures and exceptions, including a
		/// failed hash, give false. Example: versions [latest, v2 500 B, v1 500 B] with a 500 B
		/// local file are compared with v2 only.
		/// </summary>
		private bool DoesLocalMatchOlderVersionOnRemote(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			DirectoryEntry4[] fileVersions = new DirectoryEntry4[0];
			try
			{
				_apiHelper.Invoke(() =>
				{
					fileVersions = _apiHelper.API.GetFileVersions(file.MeldaRixDirEnt.StreamId);
				}, true);

				if (_apiHelper.Success == false)
				{
					trace.Error($"Api call GetFileVersions failed for file '{file.LocalFullPath}' fileId '{file.MeldaRixDirEnt.ID}', streamId '{file.MeldaRixDirEnt.StreamId}'. Code '{_apiHelper.ErrorCode}', message '{_apiHelper.ErrorMessage}'.");
					return false;
				}

				// start from old version 1 skip the latest version
				string localHash = "";
				// Starts at 1 because index 0 is the current version, which the callers have
				// already compared.
				for (int i = 1; i < fileVersions.Length; i++)
				{
					DirectoryEntry4 sfVersion = fileVersions[i];
					if (((FileInfo)file.LocalFSInfo).Length == sfVersion.SizeBytes)
					{
						// only compute the hash the first time
						if (string.IsNullOrEmpty(localHash))
						{
							try
							{
								localHash = CalculateLocalFileHash(file.LocalFullPath);
							}
							catch (Exception ex)
							{
								trace.Error($"Failed to compute local file hash for {file.LocalFullPath}");
								trace.Except(ex);
								throw;
							}
						}

						// Returns on the first size match, whatever the hash result.
						return string.Equals(localHash, sfVersion.Hash, StringComparison.OrdinalIgnoreCase);
					}
				}
			}
			catch (Exception e)
			{
				trace.Error($"Exception thrown when checking versions for file '{file.LocalFullPath}' fileId '{file.MeldaRixDirEnt.ID}', streamId '{file.MeldaRixDirEnt.StreamId}'");
				trace.Except(e);
			}
			finally
			{
				trace.Exit();
			}
			return false;
		}

		/// <summary>
		/// Marks the file with the Error overlay first, renames the remote file to a decorated
		/// unique name, and then uploads the local file under the original name. Access denied or a
		/// failed rename returns before the upload. An IOException pushes a remote-only entry for
		/// the decorated name onto _folderQueue when a walk is active, then the upload still runs.
		/// The out name and the static conflict flag are set in finally, whatever the path.
		/// </summary>
		private SfResult ResolveConflictOnServerHelper(StorageFile file, out string newFilename)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);
			SfResult result;
			string outNewFilenameString = null;

			// Set the error overlay...just in case we run out of room before completion.
			_job.Overlays.Set(file.LocalFullPath, Overlay.Error);

			try
			{
				trace.Log(FunctionTraceLevel.Normal, "[Conflict]: Resolving conflict on server");

				result = ResolveSyncConflictOnServer(file, out outNewFilenameString);
				if (result == SfResult.Error_AccessDenied)
				{
					trace.Log(FunctionTraceLevel.Normal, $"[Conflict]: Access Denied for File {file.LocalFullPath}, mark with conflict error");
					_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.ConflictedFileError);
					return result;
				}
				if (result != SfResult.Success)
				{
					trace.Error($"[Conflict]: Server rename failed for File {file.LocalFullPath} with result {result}; upload skipped");
					trace.Exit();
					return result;
				}
			}

			catch (IOException)
			{
				string parentPath = file.LocalFullPath.Remove(file.LocalFullPath.LastIndexOf(Path.DirectorySeparatorChar));
				StorageFile conflictFile = StorageFile.ItemRemote(parentPath + Path.DirectorySeparatorChar + outNewFilenameString, file.MeldaRixDirEnt);
				// _folderQueue is null only before the first Synchronize on this instance.
				if (_folderQueue != null)
				{
					trace.Log(FunctionTraceLevel.Normal, $"[Conflict]: Queueing renamed file '{conflictFile.LocalFullPath}'");
					_folderQueue.Push(conflictFile);
				}
			}
			finally
			{
				newFilename = outNewFilenameString;
				IsAboutResolvingConflict = true;
			}

			trace.Log(FunctionTraceLevel.Normal, "[Conflict]: Uploading local file '{0}'", file.LocalFullPath);

			// SFT upload the file since the SF version will save version history
			result = QueueFileUpload(file);

			trace.Exit();

			return result;
		}

		/// <summary>
		/// Checks run in order before an upload, and the first failure wins. A file checked out by
		/// others returns Error_StreamIntegrityFlagCorrupted with a conflict error. A file still
		/// being downloaded returns Error_FileNotFound. A read-only case returns Error_ReadOnly. A
		/// path outside this job is refused. A name that cannot be normalized returns
		/// CloudResolutionFailure. On success, the file is set to InProgress.
		/// </summary>
		private SfResult PrepareUpload(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				if (GetCheckoutStatusFromCloud(file) == SFCheckedOutState.CheckedOutByOthers)
				{
					_job.Overlays.Set(file.LocalFullPath, Overlay.Error);
					_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.ConflictedFileError);
					return SfResult.Error_StreamIntegrityFlagCorrupted;
				}
				if (_underConstruction.IsUnderConstruction(file.LocalFullPath, false))
				{
					trace.Log(string.Format("{0} File is in the process of being downloaded, ignore", file.LocalFullPath));
					return SfResult.Error_FileNotFound;
				}

				if (file.MeldaRixDirEnt != null)
				{
					var folderVersionsSupported = GetFolderVersionSupport(file);
					// A null permission is treated as allowed; uploads are refused only when the
					// folder keeps no versions and deleting the current item is explicitly
					// forbidden.
					var canDeleteCurrentItemRemotely = file.MeldaRixDirEnt.CanDeleteCurrentItemRemotely ?? true;
					if (!folderVersionsSupported && !canDeleteCurrentItemRemotely)
					{
						_job.Overlays.Set(file.LocalFullPath, Overlay.Error);
						_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.FileReadOnly);
						return SfResult.Error_ReadOnly;
					}
				}

				SyncJob job;
				var result = _syncEngineService.GetJobForPath(file.LocalFullPath, out job, false, true, false);
				if (result != SfResult.Success)
				{
					trace.Error(String.Format("GetJobForPath failed for path '{0}' with error: {1}", file.LocalFullPath, result));
					_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.FailedToRenameFile);
					return result;
				}
				else if (job.Id != _job.Id)
				{
					trace.Error(String.Format("File '{0}' does not belong job {1}, upload aborted", file.LocalFullPath, _job.Id));
					_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.FailedToRenameFile);
					return SfResult.Error_PermissionDeniedByUser;
				}

				// Validation and Prep work 
				string orgFilePath = file.LocalFullPath;
				// Normalizing may rename the local file and change LocalFullPath; the original
				// path is kept so its overlay can follow the new name.
				if (!file.NormalizeNameForMeldaRix())
				{
					_job.Overlays.Set(file.LocalFullPath, Overlay.Error);
					_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.ConflictedFileError);
					return SfResult.CloudResolutionFailure;
				}

				if (!file.LocalFullPath.LocalPathsEqual(orgFilePath))
				{
					_job.Overlays.Rename(orgFilePath, Path.GetFileName(file.LocalFullPath));
				}

				_job.Overlays.Set(file.LocalFullPath, Overlay.InProgress);

				return SfResult.Success;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Checks before a download: the path must belong to a job, and its parent directory must
		/// still exist. A file that may not be downloaded gets the AccessDenied overlay if a local
		/// copy exists, notifies its parent so the folder can still complete, and returns
		/// Error_AccessDenied. Otherwise the file is set to InProgress.
		/// </summary>
		private SfResult PrepareDownload(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				SyncJob job = null;
				var result = _syncEngineService.GetJobForPath(file.LocalFullPath, out job, false, true, false);
				if (result != SfResult.Success)
				{
					trace.Error($"GetJobForPath failed for path '{file.LocalFullPath}' with error: {result}");
					return result;
				}

				// likely reason is there is a .sftmp directory into which we download transfers.
				if (!Directory.Exists(Path.GetDirectoryName(file.LocalFullPath)))
				{
					trace.Log("The directory for file '{0}' no longer exists. Download will not occur.", file.LocalFullPath);
					return SfResult.FileNotFound;
				}

				// Files that may not be downloaded are skipped
				if (file.MeldaRixDirEnt.CanDownload == false)
				{
					trace.Log("File '{0}' is DLP-protected or view-only. Skipping download", file.LocalFullPath);
					if (File.Exists(file.LocalFullPath))
					{
						_job.Overlays.Set(file.LocalFullPath, Overlay.AccessDenied);
					}
					NotifyParentOfSuccessfulChildUpdate(file);
					return SfResult.Error_AccessDenied;
				}

				_job.Overlays.Set(file.LocalFullPath, Overlay.InProgress);

				return SfResult.Success;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Queues the download and returns at once. The parent is notified later from the
		/// continuation and only if the transfer reports success, so a failed download leaves its
		/// folder incomplete for this pass; exceptions in the continuation are routed to
		/// IgnoreExceptions.
		/// </summary>
		private SfResult QueueFileDownload(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			try
			{
				SfResult result = PrepareDownload(file);
				if (result != SfResult.Success)
				{
					trace.Log(FunctionTraceLevel.Normal, "Validate failed; skipping download '{0}' to '{1}'", file.MeldarixFileId, file.LocalFullPath);
					return result;
				}

				trace.Log(FunctionTraceLevel.Normal, "Queueing file download '{0}' to '{1}'", file.MeldarixFileId, file.LocalFullPath);
				_transferQueue.EnqueueDownload(file, _job.Zone).ContinueWith(t => OnDownloadFinished(file, t.Result)).IgnoreExceptions(trace);
				return SfResult.Success;
			}
			finally
			{
				trace.Exit();
			}
		}
		/// <summary>
		/// A counter reaching zero here saves the folder up to date and continues upward from the
		/// point where the download completes.
		/// </summary>
		private void OnDownloadFinished(StorageFile file, bool downloadSucceeded)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			try
			{
				if (downloadSucceeded)
				{
					NotifyParentOfSuccessfulChildUpdate(file);
				}
			}
			catch (Exception ex)
			{
				trace.Error(String.Format("Download of file '{0}' {1}, failed to notify parent {2}", file.LocalFullPath, (downloadSucceeded ? "succeeded" : "failed"), ex));
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Queues the upload and notifies the parent at once, not when the transfer completes, so a
		/// folder can be saved up to date while its uploads are still running. A
		/// FileNotFoundException from queueing is logged and still returns Success.
		/// </summary>
		private SfResult QueueFileUpload(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				SfResult prepareResult = PrepareUpload(file);
				if (prepareResult != SfResult.Success)
				{
					return prepareResult;
				}

				// Upload the file
				trace.Log(FunctionTraceLevel.Normal, "Queueing file upload '{0}' to '{1}'", file.LocalFullPath, file.MeldarixParentId);
				try
				{
					_transferQueue.EnqueueUpload(file, _job.Zone);
				}
				catch (FileNotFoundException)
				{
					trace.Log(FunctionTraceLevel.Normal, $"File to upload no longer exists {file.LocalFullPath}");
				}
				NotifyParentOfSuccessfulChildUpdate(file);
				return SfResult.Success;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// When the merger reports prime entries it wants removed, they are deleted and the merge
		/// is tried once more; a second failure propagates. If the removal fails, the original
		/// exception is rethrown.
		/// </summary>
		private List<T> MergeChildren<T>(IMerger<T> merger, T folder) where T : StorageFileLocal
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			try
			{
				return merger.MergeChildren(folder);
			}
			catch (RemoveItemsFromPrimeException ex)
			{
				trace.Error($"Merge failed for {folder.LocalFullPath}");
				trace.Except(ex);
				if (SfResult.Success != RemoveItemsFromPrime(folder.LocalFullPath, ex.ItemsToBeRemoved))
				{
					throw;
				}
				trace.Log(FunctionTraceLevel.Normal, "Successfully removed duplicate entries from prime and retrying merge");
				return merger.MergeChildren(folder);
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Builds the list of children to sync for one folder: it imports a legacy database, clears
		/// the folder's dashboard errors, snapshots child overlays, merges remote, local and prime
		/// children, and filters out items with overlong paths or names, hidden or excluded items,
		/// and excluded remote IDs. Overlays of children that no longer appear are removed. An
		/// overlong path returns Ignore; any other exception returns OperationFailed.
		/// </summary>
		private SfResult MergeStorageSubFoldersAndFiles(StorageFile folder, out Queue<StorageFile> mergedOut)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			mergedOut = new Queue<StorageFile>();

			try
			{
				LoadAndRemoveOldFolderPrimeDb(folder.LocalFullPath);

				// Remove all errors from the folder
				ClearFolderErrorFromDashboard(folder.LocalFullPath);

				// Look for items (folders and files) which no longer exist; Need to delete these overlays
				var overlaysCopy = _job.Overlays.GetChildren(folder.LocalFullPath);

				// Create a list to any excluded files
				var mergedItemsInFolder = MergeChildren(new StorageFileMerger(_apiHelper, _prime), folder);
				foreach (var storageFile in mergedItemsInFolder)
				{
					// This file/folder still exists, remove it from our overlay check list
					overlaysCopy.Remove(storageFile.Name);

					// Validate meldarix file path and file name lengths
					int len = storageFile.IsFolder ? Settings.FileSystem.MaxFolderLength : Settings.FileSystem.MaxPathLength;
					if (storageFile.LocalFullPath.Length >= len)
					{
						trace.Log(String.Format("Skipping item, path too long: {0}", storageFile.LocalFullPath));
						_syncEngineService.AddErrorToGlobalPrime(storageFile, FileErrorCode.TargetPathOrFileNameTooLong);
						_job.Overlays.Set(storageFile.LocalFullPath, Overlay.Error);
						continue;
					}

					if (!storageFile.IsFolder && storageFile.Name.Length >= Globals.MaxFileNameLength)
					{
						trace.Log($"Skipping item, file name length is too long ({storageFile.Name.Length}): {storageFile.Name}");
						_syncEngineService.AddErrorToGlobalPrime(storageFile, FileErrorCode.TargetFileNameTooLong);
						_job.Overlays.Set(storageFile.LocalFullPath, Overlay.Error);
						continue;
					}

					if ((null != storageFile.LocalFSInfo) && !ShouldSyncLocalFileOrFolder(storageFile.LocalFSInfo))
					{
						trace.Log(String.Format("Skipping hidden/excluded file or folder {0}", storageFile.LocalFullPath));
						if (storageFile.LocalFSInfo is FileInfo)
						{
							_job.Overlays.Set(storageFile.LocalFullPath, Overlay.Excluded);
						}
						continue;
					}

					// The exclusion test uses the remote entry's ID, so it also drops a file whose
					// remote ID is listed, and entries with no remote side pass it.
					if ((storageFile.MeldaRixDirEnt != null) && (_job.ExcludedFolderIds.Contains(storageFile.MeldaRixDirEnt.ID)))
					{
						trace.Log(String.Format("Skipping folder excluded by id {0}", storageFile.MeldaRixDirEnt.ID));
						continue;
					}

					mergedOut.Enqueue(storageFile);
				}

				// Anything left in the overlays is now deprecated, so we need to cleanup older overlays
				foreach (KeyValuePair<String, Overlay> entry in overlaysCopy)
				{
					string path = Path.Combine(folder.LocalFullPath, entry.Key);
					trace.Log(String.Format("Clearing overlay for {0}, no longer exists", path));
					_job.Overlays.Remove(path);
				}

                return SfResult.Success;
			}
			catch (PathTooLongException ex)
			{
				trace.Except(ex);
				trace.Error("PathTooLongException => return error => current folder will be ignored by caller.");
				_syncEngineService.AddErrorToGlobalPrime(folder, FileErrorCode.TargetPathOrFileNameTooLong);
				return SfResult.Ignore;
			}
			catch (Exception ex)
			{
				trace.Error(String.Format("Merge failed for {0}", folder.LocalFullPath));
				trace.Except(ex);
				_syncEngineService.AddErrorToGlobalPrime(folder, FileErrorCode.FailedToRenameFile);
				return SfResult.OperationFailed;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Deletes each named item under folderPath and stops at the first failure; earlier deletes
		/// are not undone. itemFilePath holds the failing path for the log.
		/// </summary>
		private SfResult RemoveItemsFromPrime(String folderPath, StringCollection items)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			string itemFilePath = string.Empty;

			try
			{
				foreach (string fileName in items)
				{
					itemFilePath = Path.Combine(folderPath, fileName);
					_prime.Delete(itemFilePath);
				}
				return SfResult.Success;
			}
			catch (Exception ex)
			{
				trace.Error(String.Format("Unable to remove {0} from prime", itemFilePath));
				trace.Except(ex);
				return SfResult.PrimeDatabaseFail;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Creates the directory under the under-construction guard; an existing directory does not
		/// cause an error. The InProgress overlay is set only when the remote folder has files to
		/// download. An overlong path records an error keyed by the path with a trailing separator
		/// and returns Ignore; other failures return FileNotFound.
		/// </summary>
		private SfResult CreateLocalFolder(string fullPath, DirectoryEntry4 remoteFolder, out DirectoryInfo dirInfo)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			dirInfo = new DirectoryInfo(fullPath);

			using (new UnderConstructionState(_underConstruction, fullPath))
			{
				try
				{
					trace.Log(FunctionTraceLevel.Normal, "Creating folder '{0}'", fullPath);
					dirInfo.Create();

					if (remoteFolder.FileCount > 0)
					{
						_job.Overlays.Set(dirInfo.FullName, Overlay.InProgress);
					}

				}
				catch (PathTooLongException)
				{
					trace.Error("Folder name too long: '{0}'", fullPath);
					_syncEngineService.AddErrorToGlobalPrime(fullPath + Path.DirectorySeparatorChar, FileErrorCode.TargetPathOrFileNameTooLong);
					return SfResult.Ignore;
				}
				catch (Exception ex)
				{
					trace.Error("Failed to create a folder '{0}'", fullPath);
					trace.Except(ex);
					return SfResult.FileNotFound;
				}
			}

			trace.Exit();

			return SfResult.Success;
		}

		/// <summary>
		/// Compares the ID with the configured user through MeldaRixIdsEqual, not plain string
		/// equality.
		/// </summary>
		private bool IsCurrentUser(string meldaRixUserId)
		{
			return meldaRixUserId.MeldaRixIdsEqual(Settings.User.UserId);
		}

		/// <summary>
		/// Writes prime and notifies the parent whether or not the write succeeded, so the parent's
		/// counter still moves; the write's result is returned.
		/// </summary>
		private SfResult SaveFileLastKnownInfo(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			try
			{
				SfResult result = UpdatePrimeDatabase(file);

				// Notify parent that update occurred
				NotifyParentOfSuccessfulChildUpdate(file);

				return result;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Stores the checkout marker as the local time, which makes FileRemoteLocalPrime download
		/// the file on its next visit instead of comparing content.
		/// </summary>
		private SfResult SaveCheckedOutFileForDownload(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			try
			{
				return UpdatePrimeDatabase(file, SFSUtils.GetMagicCheckoutHackDateTime().Ticks);
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Writes the folder's prime record while keeping the previous ProgenyEditDate (0 when
		/// there was none). The server's value is put back in finally and is stored only later by
		/// SaveFolderChildrenUpToDate. Example: prime holds 100 and the server 250; 100 is written
		/// now, 250 once every child completes, so an interrupted pass leaves the folder looking
		/// changed.
		/// </summary>
		private SfResult SaveFolderLastKnownInfo(StorageFile folder)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);

			long savedProgenyEditDateUtcTicks = folder.MeldaRixDirEnt.ProgenyEditDateUtcTicks;

			try
			{
				long priorProgenyEditDateUtcTicks = (folder.PrimeFolder == null ? 0 : folder.PrimeFolder.ProgenyEditDateUtcTicks);

				trace.Log("Processing {0}, saved info with old ProgenyEditDate {1}", folder.LocalFullPath, priorProgenyEditDateUtcTicks);

				// Update prime with last time we folder we saw modified
				folder.MeldaRixDirEnt.ProgenyEditDateUtcTicks = priorProgenyEditDateUtcTicks;

				return UpdatePrimeDatabase(folder);
			}
			finally
			{
				// restore ProgenyEditDate with the value from the files API
				folder.MeldaRixDirEnt.ProgenyEditDateUtcTicks = savedProgenyEditDateUtcTicks;

				trace.Exit();
			}
		}

		/// <summary>
		/// Takes one off the parent's pending count; at zero the parent is saved up to date, which
		/// notifies its own parent, so completion climbs toward the root. An item with no parent,
		/// such as one built by OnUpdateFile, changes nothing. Example: count 2 gives 1 and no
		/// save; the next call gives 0 and triggers the save.
		/// </summary>
		private SfResult NotifyParentOfSuccessfulChildUpdate(StorageFile fileOrFolder)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			try
			{
				trace.Log("Successful update to {0}", fileOrFolder.LocalFullPath);

				StorageFile parent = fileOrFolder.Parent;

				if (parent == null)
				{
					return SfResult.Success;
				}

				int count = parent.ChildUpdateCompleted();

				trace.Log("Notified parent update {0}, {1} sibling updates pending", parent.LocalFullPath, count);
				return (count == 0 ? SaveFolderChildrenUpToDate(parent) : SfResult.Success);
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// For a non-root folder, writes prime with the server's current ProgenyEditDate and
		/// notifies the parent whatever the write returned. For the job root, identified by ID,
		/// SaveJobUpToDate stores the entry whose date Synchronize compares in its shortcut.
		/// </summary>
		private SfResult SaveFolderChildrenUpToDate(StorageFile folder)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			try
			{
				SfResult saveResult = SfResult.Success;
				if (folder.MeldaRixDirEnt.ID != _job.FolderId)
				{
					trace.Log("Saving {0} most recent ProgenyEditDate {1}", folder, folder.MeldaRixDirEnt.ProgenyEditDateUtcTicks);

					// Update prime with latest time it was provided by file transfer API
					saveResult = UpdatePrimeDatabase(folder);

					NotifyParentOfSuccessfulChildUpdate(folder);
				}
				else
				{
					trace.Log("Saving root folder of job {0} most recent ProgenyEditDate {1}", _job.LocalFolderPath, folder.MeldaRixDirEnt.ProgenyEditDateUtcTicks);
					// if this was a root folder of the job, set the job up to date 
					saveResult = _job.SaveJobUpToDate(folder.MeldaRixDirEnt);
				}
				return saveResult;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Inserts or updates the record from the remote entry. The local time defaults to
		/// LocalFSInfo's LastWriteTimeUtc, which FileSystemInfo caches until refreshed. A failure
		/// returns FileNotFound, and only files also get a global error.
		/// </summary>
		private SfResult UpdatePrimeDatabase(StorageFile fileOrFolder, long? localLastWriteTimeUtcTicks = null)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			string parentPath = fileOrFolder.LocalFullPath.Remove(fileOrFolder.LocalFullPath.LastIndexOf(Path.DirectorySeparatorChar));

			try
			{
				trace.Log(FunctionTraceLevel.Normal, "Writing to database");
				_prime.UpdateOrInsert(fileOrFolder.MeldaRixDirEnt, fileOrFolder.LocalFullPath, localLastWriteTimeUtcTicks ?? fileOrFolder.LocalFSInfo.LastWriteTimeUtc.Ticks);
			}
			catch (Exception ex)
			{
				trace.Error("Failed to update sf prime database for '{0}'", fileOrFolder.LocalFullPath);
				trace.Except(ex);
				trace.Exit();
				if (!fileOrFolder.IsFolder)
				{
					_syncEngineService.AddErrorToGlobalPrime(fileOrFolder, FileErrorCode.FailedToRenameFile);
				}
				return SfResult.FileNotFound;
			}

			trace.Exit();

			return SfResult.Success;
		}

		/// <summary>
		/// Deletes the folder's prime record, then its overlay, dashboard entries, checkout records
		/// and notifications. A failed prime delete returns before any of that, and dashboard
		/// failures are only logged.
		/// </summary>
		private SfResult RemoveFolderFromPrimeDatabase(StorageFile folder)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			string parentPath = folder.LocalFullPath.Remove(folder.LocalFullPath.LastIndexOf(Path.DirectorySeparatorChar));

			try
			{
				trace.Log(FunctionTraceLevel.Normal, "Writing to database '{0}': DeleteFolderByNameUsingParentUid '{1}'", parentPath, folder.PrimeFolder.FileName);
				_prime.Delete(folder.LocalFullPath);
			}
			catch (Exception ex)
			{
				trace.Error("Failed to delete sf prime database for folder '{0}', ex {1}", folder.LocalFullPath, ex);
				trace.Exit();
				return SfResult.FileNotFound;
			}

			_job.Overlays.Remove(folder.LocalFullPath);

			// remove any entry in the dashboard
			try
			{
				_dashboard.RecentFiles.RemoveFolderPath(folder.LocalFullPath);
				_dashboard.ErrorFiles.RemoveFolderPath(folder.LocalFullPath);
				_dashboard.CICO.ClearCheckOutStateForFolder(folder.LocalFullPath);
			}
			catch (Exception ex)
			{
				trace.Error("Failed to remove sf global prime database for folder '{0}', ex: {1}", folder.LocalFullPath, ex);
			}

			_syncEngineService.RemoveNotificationsForItemFromGlobalPrime(folder.LocalFullPath);

			trace.Exit();
			return SfResult.Success;
		}

		/// <summary>
		/// Same as the folder version, using the file-level dashboard removals; a failed prime
		/// delete also records a global error for the file.
		/// </summary>
		private SfResult RemoveFileFromPrimeDatabase(StorageFile file)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			string parentPath = file.LocalFullPath.Remove(file.LocalFullPath.LastIndexOf(Path.DirectorySeparatorChar));

			try
			{
				trace.Log(FunctionTraceLevel.Normal, "Writing to database '{0}': DeleteFileByNameUsingUid '{1}'", parentPath, file.Name);
				_prime.Delete(file.LocalFullPath);
			}
			catch (Exception ex)
			{
				trace.Error("Failed to delete sf prime database for file '{0}', ex: {1}", file.LocalFullPath, ex);
				trace.Exit();
				_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.FailedToRenameFile);
				return SfResult.FileNotFound;
			}

			_job.Overlays.Remove(file.LocalFullPath);

			// remove any entry in the dashboard
			try
			{
				_dashboard.RecentFiles.RemoveLocalPath(file.LocalFullPath);
				_dashboard.ErrorFiles.RemoveLocalPath(file.LocalFullPath);
				_dashboard.CICO.ClearCheckOutState(file.LocalFullPath);
			}
			catch (Exception ex)
			{
				trace.Error("Failed to remove sf global prime database for file '{0}', ex: {1}", file.LocalFullPath, ex);
			}

			_syncEngineService.RemoveNotificationsForItemFromGlobalPrime(file.LocalFullPath);

			trace.Exit();
			return SfResult.Success;
		}

		/// <summary>
		/// Normalizes the local name first, which may rename the local folder, then asks the server
		/// for a folder with that name under the parent ID and re-reads the full entry by the
		/// returned ID. Either API failure returns the helper's result, with meldarixFolder left
		/// null after the first one.
		/// </summary>
		private SfResult CreateMeldaRixFolder(StorageFile folder, out DirectoryEntry4 meldarixFolder)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			meldarixFolder = null;

			// Push
			if (!folder.NormalizeNameForMeldaRix())
			{
				trace.Exit();
				return SfResult.CloudResolutionFailure;
			}
			string currentFolderId = string.Empty;

			_apiHelper.Invoke(() =>
			{
				trace.Log("CreateFolderIfNecessary() for folder '{0}' (ID {1})", folder.LocalFullPath, folder.MeldarixParentId);
				currentFolderId = _apiHelper.API.CreateFolderIfNecessary(folder.MeldarixParentId, folder.Name);
			}, true);

			if (!_apiHelper.Success)
			{
				trace.Error("API.CreateFolderIfNecessary() for folder '{0}' (ID {1}) failed with code {2}. {3}",
					      folder.LocalFullPath,
					      folder.MeldarixFileId,
					      _apiHelper.ErrorCode,
					      _apiHelper.ErrorMessage);

				return _apiHelper.Result;
			}

			DirectoryEntry4 tempMeldaRixFolder = null;
			_apiHelper.Invoke(() =>
			{
				tempMeldaRixFolder = _apiHelper.API.GetItemInfoByID(currentFolderId);
			}, true);
			meldarixFolder = tempMeldaRixFolder;

			if (!_apiHelper.Success)
			{
				trace.Error("API.GetItemInfoByID2() for folder '{0}' (ID {1}) failed with code {2}. {3}",
					      folder.LocalFullPath,
					      folder.MeldarixFileId,
					      _apiHelper.ErrorCode,
					      _apiHelper.ErrorMessage);

				return _apiHelper.Result;
			}

			trace.Exit();

			return SfResult.Success;
		}

		/// <summary>
		/// An API failure returns the helper's result; a call that succeeds but returns false gives
		/// OperationFailed.
		/// </summary>
		private SfResult DeleteMeldaRixFolder(StorageFile folder)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			bool deleteResult = false;

			trace.Log(FunctionTraceLevel.Normal, "Deleting folder '{0}'", folder.MeldaRixDirEnt.ID);

			_apiHelper.Invoke(() =>
			{
				deleteResult = _apiHelper.API.DeleteFolder(folder.MeldaRixDirEnt.ID, false);
			}, true);

			if (!_apiHelper.Success)
			{
				trace.Error("API.DeleteFolder() for folder '{0}' (ID {1}) failed with code {2}. {3}",
					      folder.LocalFullPath,
					      folder.MeldaRixDirEnt.ID,
					      _apiHelper.ErrorCode,
					      _apiHelper.ErrorMessage);

				return _apiHelper.Result;
			}

			if (deleteResult == false)
			{
				trace.Error("Failed to Wasabi.DeleteFolder() for folder '{0}' (ID {1}). Returned false",
					      folder.LocalFullPath,
					      folder.MeldaRixDirEnt.ID);

				return SfResult.OperationFailed;
			}

			trace.Exit();

			return SfResult.Success;
		}

		/// <summary>
		/// Versioning is looked up by the item's parent folder ID, not by the item.
		/// </summary>
		private bool GetFolderVersionSupport(StorageFile file)
		{
			return _folderVersioningEnabledCache.GetForConflictResolution(file.MeldarixParentId);
		}

		/// <summary>
		/// Decorates the local name into a unique one and renames the remote item to it. The prime
		/// ID is preferred over the remote ID. A stream ID is sent only for files when the helper
		/// is a RestV3Helper, otherwise an empty string.
		/// </summary>
		private SfResult ResolveSyncConflictOnServer(StorageFile file, out string newFilename)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = file.LocalFullPath.DecorateAndVerifyUniqueFilename(file.Name, out newFilename);
			if (result != SfResult.Success)
			{
				trace.Exit();
				return result;
			}

			string fileId = (file.PrimeFile != null) ? file.PrimeFile.ID : file.MeldarixFileId;
			string streamId = "";

			if (false == file.IsFolder && _apiHelper is RestV3Helper)
			{
				streamId = file.MeldaRixDirEnt.StreamId;
			}

			// Copied to a local because an out parameter cannot be captured by the lambda.
			var lambda_newFilename = newFilename;
			trace.Log(FunctionTraceLevel.Normal, "[Conflict]: Renaming file '{0}' to '{1}'", fileId, newFilename);
			_apiHelper.Invoke(() =>
			{
				_apiHelper.API.RenameFile(fileId, streamId, lambda_newFilename);
			}, true);
			if (!_apiHelper.Success)
			{
				trace.Error("[Conflict]: API failed rename file '{0}' (ID {1}) to '{2}'.", file.LocalFullPath, fileId, newFilename);
				return _apiHelper.Result;
			}

			trace.Exit();

			return SfResult.Success;
		}

		/// <summary>
		/// Keeps the local content under a decorated name by copying the file next to the original,
		/// which is left in place; the copy is then treated as a new local file. Only the decorated
		/// name, not the full path, is measured against MaxPathLength.
		/// </summary>
		private SfResult ResolveSyncConflictAtLocal(StorageFile file, out string newFilename)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);

			SfResult result = file.LocalFullPath.DecorateAndVerifyUniqueFilename(file.Name, out newFilename);

			if (result != SfResult.Success)
			{
				_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.ConflictedFileError);
				trace.Exit();
				return result;
			}

			if (newFilename.Length >= Settings.FileSystem.MaxPathLength)
			{
				_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.ConflictedFileError);
				trace.Error("Error renaming '{0}' to '{1}', skipping", file.LocalFullPath, newFilename);
				return SfResult.CloudResolutionFailure;
			}

			// SFT this always assumes files, not folders; folders will need it's own resolution
			try
			{
				trace.Log(FunctionTraceLevel.Normal, "Copying local file '{0}' to '{1}'", file.LocalFullPath, newFilename);
				File.Copy(file.LocalFullPath, Path.Combine(Path.GetDirectoryName(file.LocalFullPath), newFilename));
			}
			catch (Exception ex)
			{
				_syncEngineService.AddErrorToGlobalPrime(file, FileErrorCode.ConflictedFileError);
				trace.Error("Error copying '{0}' to '{1}', skipping", file.LocalFullPath, newFilename);
				trace.Except(ex);
				return SfResult.Failure;
			}
			trace.Exit();

			return SfResult.Success;
		}

		/// <summary>
		/// Returns null when the dashboard has no record, otherwise self or others; NotCheckedOut
		/// is never returned.
		/// </summary>
		private SFCheckedOutState? GetCheckoutStatusFromDb(string path)
		{
			CheckedOutFile fileInfo = _dashboard.CICO.GetCheckOutState(path);
			if (fileInfo == null)
			{
				return null;
			}
			return fileInfo.CheckedOutBySelf ? SFCheckedOutState.CheckedOutBySelf : SFCheckedOutState.CheckedOutByOthers;
		}

		private string GetFileLockOwnerId(StorageFile file)
		{
			return file.MeldaRixDirEnt?.FileLockDetails?.FileLockOwnerID ?? string.Empty;
		}

		private string GetFileLockId(StorageFile file)
		{
			return file.MeldaRixDirEnt?.FileLockDetails?.FileLockId ?? string.Empty;
		}

		private void ClearFolderErrorFromDashboard(string folderPath)
		{
			var folderPathWithDirectorySeparatorChar = folderPath + Path.DirectorySeparatorChar;
			_dashboard.ErrorFiles.RemoveFolderPath(folderPathWithDirectorySeparatorChar);
		}

		/// <summary>
		/// A non-empty remote lock owner equal to the configured user ID means checked out by self,
		/// any other owner means by others, and no owner means not checked out.
		/// </summary>
		private SFCheckedOutState GetCheckoutStatusFromCloud(StorageFile file)
		{
			SFCheckedOutState coState = SFCheckedOutState.NotCheckedOut;
			var lockOwnerId = GetFileLockOwnerId(file);
			if (!string.IsNullOrEmpty(lockOwnerId))
			{
				var ourLockId = SyncCommon.Settings.Settings.User.UserId;
				coState = lockOwnerId.MeldaRixIdsEqual(ourLockId) ? SFCheckedOutState.CheckedOutBySelf : SFCheckedOutState.CheckedOutByOthers;
			}
			return coState;
		}

		private void SaveCheckoutStateToDb(string localPath, SFCheckedOutState coState, DateTime? checkoutExpiresAt, string lockId)
		{
			if (coState == SFCheckedOutState.NotCheckedOut)
			{
				_dashboard.CICO.ClearCheckOutState(localPath);
				return;
			}
			// A missing expiry is stored as DateTime.MinValue.
			var cof = new CheckedOutFile(localPath, checkoutExpiresAt ?? DateTime.MinValue, coState == SFCheckedOutState.CheckedOutBySelf, lockId);

			_dashboard.CICO.SetCheckOutState(cof);
		}

		/// <summary>
		/// Ensure if we should rename the folder on C3 if we have a new name.
		/// This is mostly true if: 
		///	1. Different name from the job 
		///	2. Not the Root home Folder, can't rename account 
		/// Checked Sanitization 1.1
		/// </summary>
		/// <param name="meldaRixFolder">The folder we need to rename to.</param>
		/// <returns>true: OK</returns>
		private bool ShouldRenameJobFolder(DirectoryEntry4 meldaRixFolder)
		{
			// The home folder is never renamed. A job with no stored name takes the remote name
			// without renaming. Otherwise a rename is needed when the names differ under
			// Globals.FileSystemStringComparison and the job is not flagged as having a conflicted
			// folder name.
			bool dontRename;
			if (_job.IsRootHomeFolder)
			{
				// home folder, don't rename
				dontRename = true;
			}
			else if (String.IsNullOrEmpty(_job.FileName))
			{	// no job name already past here, can't rename job folder... set it?
				_syncEngineService.SetJobFileName(_job, meldaRixFolder.FileName);
				dontRename = true;
			}
			else
			{
				dontRename = ((_job.FileName.Equals(meldaRixFolder.FileName, Globals.FileSystemStringComparison)) || _job.IsConflictedFolderName);
			}
			return !dontRename;
		}

		/// <summary>
		/// Moves the job's local root to the remote name, switching to a conflict name when another
		/// job already owns that path. Permissions are raised around the move and lowered
		/// afterwards. Job fields, dashboard, prime root and the service are then updated. An
		/// IOException returns Error_AccessDenied, which Synchronize reports as a locked folder;
		/// any other exception returns Failure.
		/// </summary>
		private SfResult RenameJobFolder(DirectoryEntry4 meldaRixFolder, out DirectoryInfo newDirectoryInfo)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Normal,
												String.Format("Renaming '{0}' to '{1}'", _job, meldaRixFolder.FileName));

			newDirectoryInfo = null;
			try
			{
				string strPath = Path.GetDirectoryName(_job.LocalFolderPath);
				string newFolderPath = Path.Combine(strPath, meldaRixFolder.FileName);
				if (ConflictingJob(_job, newFolderPath))
				{
					newFolderPath = GetJobPathForConflict(newFolderPath);
				}

				string oldFolderPath = _job.LocalFolderPath;

				//otherwise, Directory is unauthorized
				IPermissionManager permManager = PermissionManagerFactory.GetPermissionManager();
				using (permManager.GuaranteeFolderPermissions(Permissions.Privileged, strPath, true))
				{
					//For JR Folder, Directory is unauthorized
					permManager.SetFolderPermissions(Permissions.Privileged, oldFolderPath);

					Directory.Move(_job.LocalFolderPath, newFolderPath);
					_job.LocalFolderPath = newFolderPath;
					_job.FileName = meldaRixFolder.FileName;

					// Only the last segment of the stored remote path is replaced, e.g.
					// "\Team\Old" becomes "\Team\New"; an empty value, or one without a separator,
					// becomes "\New".
					if (String.IsNullOrEmpty(_job.MeldaRixFolderPath) || (!_job.MeldaRixFolderPath.Contains(Path.DirectorySeparatorChar)))
					{
						_job.MeldaRixFolderPath = Path.DirectorySeparatorChar + meldaRixFolder.FileName;
					}
					else
					{
						int lIndex = _job.MeldaRixFolderPath.LastIndexOf(Path.DirectorySeparatorChar) + 1;
						_job.MeldaRixFolderPath = _job.MeldaRixFolderPath.Substring(0, lIndex) + meldaRixFolder.FileName;
					}

					//For lower permission, Directory is unauthorized again
					permManager.SetFolderPermissions(Permissions.Normal, newFolderPath);

					_shell.NotifyShellOfFolderRename(_job.LocalFolderPath, newFolderPath);
				}

				_dashboard.CICO.ClearCheckOutStateForFolder(oldFolderPath);
				_dashboard.ErrorFiles.RemoveLocalPath(oldFolderPath);

				// Prime records are keyed by full path, so the root must be moved to the new path
				// before any further lookup.
				_job.PrimeStorage.ChangeRootPath(_job.LocalFolderPath);

				// Update SyncEngineService to rename the DB
				_syncEngineService.JobRenamed(_job, oldFolderPath, meldaRixFolder.FileName);
				newDirectoryInfo = new DirectoryInfo(_job.LocalFolderPath);
				return SfResult.Success;
			}
			catch (IOException ex)
			{
				trace.Except(ex);

				return SfResult.Error_AccessDenied;
			}
			catch (Exception ex)
			{
				trace.Except(ex);

				return SfResult.Failure;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// True when the path already resolves to a job with a different ID; no match returns
		/// false.
		/// </summary>
		private bool ConflictingJob(SyncJob job, string fullPath)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			bool result = false;

			SyncJob parentFolderJob;

			if (_syncEngineService.GetJobForPath(fullPath, out parentFolderJob, false, false, false) == SfResult.Success)
			{
				result = !(parentFolderJob.Id == job.Id);
			}
			trace.Exit("result = " + result);

			return result;
		}

		/// <summary>
		/// Find a unique folder path string using the template Resources.FolderNameConflictResolveTemplate
		/// </summary>
		/// <param name="localFolderPath">input string for uniquifying</param>
		/// <returns>unique version of the localFolderPath, not guaranteed unique since prior versions could have been deleted!</returns>
		private static string GetJobPathForConflict(string localFolderPath)
		{
			// to resolve the conflict, we rename the current sync folder and create a new sync folder
			// we'll use "<FolderName> - Conflict[<number if needed>]"
			int counter = 2;
			string template = Resources.FolderNameConflictResolveTemplate;
			string folderName = string.Format(template, localFolderPath, "");//insert "" instead of "- 1" for initial class
			while (Directory.Exists(folderName))
			{
				folderName = string.Format(template, localFolderPath, counter);
				counter++;
			}
			return folderName;
		}

		/// <summary>
		/// Fills the job's remote path once; a non-empty value returns at once. With RestV3Helper,
		/// the breadcrumb names plus the job name, or the local folder name, are joined with "/"
		/// after a leading "/". Otherwise parents are climbed, prepending a separator and each
		/// name, until a parent ID starts with "a". Example: F with parent P, and P with parent
		/// "a…", gives "\P\F", leaving out the top ancestor.
		/// </summary>
		private SfResult InitializeJobSfPath()
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			try
			{
				if (!string.IsNullOrEmpty(_job.MeldaRixFolderPath))
				{
					return SfResult.Success;
				}

				if (_apiHelper is RestV3Helper)
				{
					// Get breadcrumbs in REST v3 returns starting with Account root, and not including the folder name. 
					// E.g username - (Account root) - NA1(v3 shows a child folder inside account root as a breadcrumb) - folder.
					// Therefore, last element of the returned array needs to be discarded, and FileName of the job needs to be added as 
					// the last element. 
					// E.g. Account root - folder.
					List<string> folderNames = null;
					_apiHelper.Invoke(() =>
					{
						var names = _apiHelper.API.GetBreadcrumbs(_job.FolderId);
						folderNames = new List<string>(names);
					}, true);

					if (!_apiHelper.Success)
					{
						trace.Error($"Failed to initialize sfpath {_apiHelper.Result} {_job}");
						return _apiHelper.Result;
					}

					// The job name is preferred; the local folder name is used when no name is
					// stored.
					string fileName = !String.IsNullOrEmpty(_job.FileName) ? _job.FileName : Path.GetFileName(_job.LocalFolderPath);
					folderNames.Add(fileName);

					string sfPath = $"/{String.Join("/", folderNames)}";
					_job.MeldaRixFolderPath = sfPath;

					trace.Log(FunctionTraceLevel.Normal,$"Set job sfpath '{_job.MeldaRixFolderPath}' {_job}");

					return SfResult.Success;
				}

				// We have a need to determine the folderpath and assign to the job.
				// We'll use this criteria for determining the path:
				//	1. The Job path
				//	2. The name of the parents if we recurse up a folder
				//	3. In v3, rest api /Path is pretty much this.
				//	4. In v2, we'll have to climb path to find and generate from root account to this folder.
				// Important: We need to know when to stop. 
				DirectoryEntry4 rootFolder = null;
				string tempID = _job.FolderId;
				string path = String.Empty;
				do
				{
					_apiHelper.Invoke(() =>
					{
						trace.Log(FunctionTraceLevel.Normal, "Getting info for '{0}'", tempID);
						rootFolder = _apiHelper.API.GetItemInfo(tempID);
					}, true);

					if (!_apiHelper.Success)
					{
						trace.Error("Wasabi.GetItemInfo2() to get account root failed for folder (ID {0}) with code {1}. {2}.",
						            tempID, _apiHelper.ErrorCode, _apiHelper.ErrorMessage);

						trace.Exit();

						return _apiHelper.Result;
					}
					path = Path.DirectorySeparatorChar + rootFolder.Name + path;
					tempID = rootFolder.ParentID;
					trace.Log("tempID = {0}", tempID);
				} while (!tempID.StartsWith("a", false, CultureInfo.InvariantCulture));
				_job.MeldaRixFolderPath = path;
				return SfResult.Success;
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Returns the SF folder with info about children that exist at local pathToGet, which might not really exist.
		/// If the path doesn't exist in SF, tries to SF climb up to an ancestor folder that actually exists in SF
		/// by querying SF.
		/// On failure, remote item contains the full breadcrumb of the file or an empty DirectoryEntry4 and the path isn't found.
		/// </summary>
		/// <returns>Success IFF path exists</returns>
		/// <remarks>
		/// On success remoteItem contains ItemsMetadata with the info.  Otherwise, ItemsMetadata will be empty
		/// and the only method you might (?) succeed in is remoteItem.BreadCrumbs().
		/// </remarks>
		private bool GetItemByPath(string localPath, out DirectoryEntry4 remoteItem)
		{
			// True when the item was found, or when the lookup failed while the helper's last call
			// succeeded. So true with a null remoteItem means the item is not on the server, and
			// false means an API error; callers test for null after a true result.
			return ByPathGetter().TryGetItem(localPath, out remoteItem) || _apiHelper.Success;
		}

		/// <summary>
		/// Just like GetDirectoryEntryByPath except that if the path (including the filename) is not found,
		/// it tries to get up to 3 levels of ancestors threeLevelsDeepParentID.
		/// </summary>
		private bool GetItemOrParentByPath(string localPath, out DirectoryEntry4 remoteItem, out string parentID)
		{
			// Same true/false convention as GetItemByPath; a true result with a null item still
			// gives the nearest known parent ID.
			return ByPathGetter().TryGetItemOrParentID(localPath, out remoteItem, out parentID) || _apiHelper.Success;
		}

		private ByPathGetter ByPathGetter()
		{
			// The remote path must be set before lookups by path; its result is not checked.
			InitializeJobSfPath();
			return new ByPathGetter(_apiHelper, _prime, _job.LocalFolderPath, _job.MeldaRixFolderPath);
		}

		/// <summary>
		/// SyncAlgorithm.OnUpdateFile
		/// 1. Submit the new file/folder to the database
		/// 2. Add it to the dashboard recentfilelist
		/// </summary>
		/// <returns></returns>
		public SfResult OnUpdateFile(SyncFolderChange change)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Special);
			try
			{
				// Rename uses both paths; the other types need only the new path. An unknown type
				// is logged and counts as Success.
				switch (change.ChangeType)
				{
				case SyncFolderChangeType.Create:
					return OnUpdateFile(change.FilePath, created: true);

				case SyncFolderChangeType.Delete:
					return OnUpdateFile(change.FilePath, deleted: true);

				case SyncFolderChangeType.Update:
					return OnUpdateFile(change.FilePath);

				case SyncFolderChangeType.Rename:
					return OnRenameFile(change.OldFilePath, change.FilePath);

				default:
					trace.Log("Unexpected change type '{0}'", Enum.GetName(typeof(SyncFolderChangeType), change.ChangeType));
					return SfResult.Success;
				}
			}
			finally
			{
				trace.Exit();
			}
		}

		/// <summary>
		/// Handles one local path event. An existing file that is unchanged against prime only
		/// refreshes its overlay; otherwise the file is dispatched with its remote and prime sides.
		/// An existing folder is dispatched and then walked on a fresh stack. A missing path is
		/// settled from its prime record, as a file or a folder; with no record, transfers and
		/// dashboard entries are cleaned up and FileNotFound returned. Halts are rethrown; other
		/// exceptions become FileNotFound.
		/// </summary>
		public SfResult OnUpdateFile(string fullPath, bool created = false, bool deleted = false)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Detailed, 
				"File '{0}', created = {1}, deleted = {2}", fullPath, created, deleted);

			ThrowExceptionIfJobHalted();

			SfResult result = SfResult.Failure;

			FileSystemObjectType? localPathType = null;
			try 
			{
				localPathType = GetFileSystemObjectType(fullPath);

				if (localPathType != null)    //file still exists => file is not deleted
				{
					if(localPathType == FileSystemObjectType.File)    //file
					{
						if (deleted)
						{
							// A delete event for a path that still exists is stale and ignored;
							// the result stays Failure.
							trace.Log("File is deleted but it exists.  Ignore '{0}'", fullPath);
						}
						else
						{
							trace.Log(FunctionTraceLevel.Normal, "Updating existing local file '{0}'", fullPath);

							// Long version of the DispatchFileHandler so we can compare who changed
							FileInfo local = new FileInfo(fullPath);
							SFPrimeFile prime = _prime.Select<SFPrimeFile>(fullPath);
							// Prime and local agree on size and time, so the event reflects a
							// change already handled; only the overlay is refreshed from the
							// checkout record.
							if (prime != null && local.Exists && !LocalFileChanged(local, prime))
							{
								trace.Log(FunctionTraceLevel.Normal, string.Format("Change to {0} already known, skipping further processing.", fullPath));

								var oldStatus = GetCheckoutStatusFromDb(fullPath);

								if (oldStatus == null || oldStatus == SFCheckedOutState.NotCheckedOut)
								{
									_job.Overlays.Set(fullPath, Overlay.Synced);
								}
								else if (oldStatus == SFCheckedOutState.CheckedOutBySelf || oldStatus == SFCheckedOutState.CheckedOutByOthers)
								{
									_job.Overlays.Set(fullPath, Overlay.CheckedOut);
								}

								return SfResult.Success;
							}

							string parentID;
							DirectoryEntry4 remote;
							// When the item is not on the server, remote stays null and parentID
							// names the nearest known folder, so the entry can still be uploaded.
							if (!GetItemOrParentByPath(fullPath, out remote, out parentID))
							{
								trace.Error("GetDirectoryEntry() for '{0}': failed with code {1}.", fullPath, _apiHelper.Result);
								trace.Exit();
								return _apiHelper.Result;
							}

							StorageFile fileInfo = StorageFile.FileLocal(fullPath, parentID, local);
							if (null != remote)
							{
								fileInfo.Add(remote);
							}

							if (null != prime)
							{
								fileInfo.Add(fileInfo.LocalFullPath, fileInfo.MeldarixParentId, prime);
							}

							// The three-way file handler decides the action; the entry has no
							// parent, so the notifications it triggers change no counters.
							result = DispatchFileHandler(fileInfo);
						}
					}
					else // (local is a folder)
					{
						if (deleted)
						{
							trace.Log("Folder deleted but still exists.  Ignore '{0}'", fullPath);
						}
						else
						{
							trace.Log(FunctionTraceLevel.Normal, "Updating existing local folder '{0}'", fullPath);
							string parentID;
							DirectoryEntry4 remote;
							if (!GetItemOrParentByPath(fullPath, out remote, out parentID))
							{
								trace.Error("GetDirectoryEntry() for '{0}': failed with code {1}.", fullPath, _apiHelper.Result);
								trace.Exit();
								return _apiHelper.Result;
							}

							// Check if this folder already exists in MeldaRix, but it's excluded for sync. If so, we need to rename.
							bool folderExcluded = (null != remote) && _job.ExcludedFolderIds.Contains(remote.ID);
							if (folderExcluded)
							{
								trace.Log(FunctionTraceLevel.Normal, $"[Conflict]: Folder '{fullPath}' exists in MeldaRix and is excluded to sync");
								string newDirName = string.Empty;
								fullPath.DecorateAndVerifyUniqueFilename(Path.GetFileName(fullPath), out newDirName);
								trace.Log(FunctionTraceLevel.Normal, $"[Conflict]: Renaming it to {newDirName}");
								var oldDirPath = fullPath;
								fullPath = Path.Combine(Path.GetDirectoryName(fullPath), newDirName);
								Directory.Move(oldDirPath, fullPath);
							}

							DirectoryInfo localInfo = new DirectoryInfo(fullPath);
							StorageFile fileInfo = StorageFile.FolderLocal(fullPath, parentID, localInfo);

							if ((null != remote) && !folderExcluded)
							{
								fileInfo.Add(remote);
							}

							SFPrimeFolder prime = _prime.Select<SFPrimeFolder>(fullPath);
							if (null != prime)
							{
								fileInfo.Add(fileInfo.LocalFullPath, fileInfo.MeldarixParentId, prime);
							}
							else if(created)  // if folder is created but previously there was a folder with the same name then old prime(which was deleted) is likely to be used
							{
								trace.Log(FunctionTraceLevel.Normal, $"Deleting all PrimeDb files for '{fullPath}'");
								fullPath.DeleteAllPrimeDbFiles();
							}

							bool processFurther;
							result = DispatchFolderHandler(fileInfo, out processFurther);
							if (result == SfResult.Success)
							{
								// Prime is read again because the dispatch may have just created
								// the record; the nested walk runs only when the record now
								// exists.
								prime = _prime.Select<SFPrimeFolder>(fullPath);
								if (null != prime)
								{
									fileInfo.Add(fileInfo.LocalFullPath, fileInfo.MeldarixParentId, prime);
									// The outer folder stack is set aside for this nested sync
									// and restored afterwards.
									var outerFolderQueue = _folderQueue;
									_folderQueue = new Stack<StorageFile>();
									_folderQueue.Push(fileInfo);
									try
									{
										result = RunSyncFromQueue();
									}
									finally
									{
										_folderQueue = outerFolderQueue;
									}
								}
							}
						}
					}
				}
				else
				{
					trace.Log(FunctionTraceLevel.Normal, "Updating non-existing local file '{0}'", fullPath);

					StorageFile fileInfo = null;
					SFPrimeFile primeFile = null;
					SFPrimeFolder primeFolder = null;

					fullPath.Remove(fullPath.LastIndexOf(Path.DirectorySeparatorChar));
					try
					{
						// Any lookup error is swallowed, leaving both records null, so the path
						// falls to the last branch below.
						SfPrimeFileSystemEntry entry = _prime.Select<SfPrimeFileSystemEntry>(fullPath);
						primeFile = entry as SFPrimeFile;
						primeFolder = entry as SFPrimeFolder;
					}
					catch
					{
					}

					if (primeFile != null)
					{
						string parentID;
						DirectoryEntry4 item;
						if (!GetItemOrParentByPath(fullPath, out item, out parentID))
						{
							trace.Error("GetDirectoryEntry() for '{0}': failed with code {1}.", fullPath, _apiHelper.Result);
							trace.Exit();
							return _apiHelper.Result;
						}

						// Built from the prime record plus any remote entry; there is no local
						// side, so the dispatch treats it as a local deletion.
						fileInfo = StorageFile.FilePrime(fullPath, parentID, primeFile);
						if (null != item)
						{
							fileInfo.Add(item);
						}
						result = DispatchFileHandler(fileInfo);

					}
					else if (primeFolder != null)
					{
						string parentID;
						DirectoryEntry4 item;
						if (!GetItemOrParentByPath(fullPath, out item, out parentID))
						{
							trace.Error("GetDirectoryEntry() for '{0}': failed with code {1}.", fullPath, _apiHelper.Result);
							trace.Exit();
							return _apiHelper.Result;
						}
						fileInfo = StorageFile.FolderPrime(fullPath, parentID, primeFolder);
						if (null != item)
						{
							fileInfo.Add(item);
						}
						bool processFurther;
						result = DispatchFolderHandler(fileInfo, out processFurther);
						if (result == SfResult.Success)
						{
							if (processFurther)
							{   //folder update is reported only once (underlying file system weirdly) but there could be other updates missing, such as subfolder creations
								// A new stack assigned to _folderQueue holds only this folder for
								// the walk below.
								_folderQueue = new Stack<StorageFile>();
								_folderQueue.Push(fileInfo);
								result = RunSyncFromQueue();
							}
						}
					}
					else//no folder and no file are found in prime db
					{
						// cancel any queued uploading or downloads involving this file
						CancelTransfersForDeletedFile(fullPath);

						trace.Error("UpdateFile '{0}': Element has been deleted but not found in parent prime DB; ignoring update", fullPath);

						try
						{
							_dashboard.RecentFiles.RemoveLocalPath(fullPath);
							_dashboard.ErrorFiles.RemoveLocalPath(fullPath);
							_dashboard.CICO.ClearCheckOutState(fullPath);
						}
						catch (Exception ex)
						{
							trace.Error("Failed to remove sf global prime database for file '{0}', ex: {1}", fullPath, ex);
						}

						_syncEngineService.RemoveNotificationsForItemFromGlobalPrime(fullPath);
						result = SfResult.FileNotFound;
					}
				}
			}
			catch (SyncJobHaltedException)
			{
				throw;
			}
			catch (Exception e)
			{
				trace.Error("System.Exception caught.");
				trace.Except(e);

				// Only files get the Error overlay here; folders keep their current overlay.
				if (localPathType == FileSystemObjectType.File)
				{
					_job.Overlays.Set(fullPath, Overlay.Error);
				}

				result = SfResult.FileNotFound;
			}

			trace.Exit();

			return result;
		}
		/// <summary>
		/// SyncAlgorithm.GetFileSystemObjectType
		/// Returns whether the path is an existing file or folder
		/// </summary>
		/// <returns>File or Folder, else null if the path does not exist or cannot be checked</returns>
		private FileSystemObjectType? GetFileSystemObjectType(string path)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			FileSystemObjectType? localPathType = null;
			trace.Log(FunctionTraceLevel.Special, "File still exists check to see if is a folder or file.");
			try
			{
				// File.Exists is tested first; a directory fails it and is caught by the Directory
				// test; a path that is neither stays null.
				if (File.Exists(path))
				{
					localPathType = FileSystemObjectType.File;
				} 
				else if (Directory.Exists(path))
				{
					localPathType = FileSystemObjectType.Folder;
				}
			}
			catch (Exception ex)
			{
				trace.Error("Exception caught {0}", ex.ToString());
			}
			trace.Exit();
			return localPathType;
		}

		/// <summary>
		/// SyncAlgorithm.OnRenameFile
		/// Simply updates all tables to the new path, doesn't not pass an event off to engine
		/// </summary>
		/// <returns>whether success</returns>
		public SfResult OnRenameFile(string oldPath, string newPath)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Special);
			trace.Log(FunctionTraceLevel.Detailed, "Renaming:: {0} --> {1}", oldPath, newPath);
			try
			{
				// Whether the new path exists picks the branch: an existing item is renamed or
				// moved on the server, and a missing one means the item is gone, so its server
				// copy is deleted.
				FileSystemObjectType? localPathType = GetFileSystemObjectType(newPath);
				if (localPathType != null)    //means the new file path refers to an existing file or folder
				{
					DirectoryEntry4 serverEntry;
					trace.Log(FunctionTraceLevel.Normal, "Renaming remote local file or folder from '{0}' to '{1}", oldPath, newPath);
					// Looked up by the old path because the server still knows the item under its
					// old name.
					if (!GetItemByPath(oldPath, out serverEntry))
					{
						trace.Error("GetDirectoryEntry() for '{0}': failed with code {1}.", oldPath, _apiHelper.Result);
						trace.Exit();
						return _apiHelper.Result;
					}

					// If we're renaming a excluded and existing folder - skip
					if ((localPathType == FileSystemObjectType.Folder) && (null != serverEntry) && (_job.ExcludedFolderIds.Contains(serverEntry.ID)))
					{
						trace.Log("Skipping rename as the folder exist in the cloud and is excluded for sync");
						trace.Exit();
						return SfResult.Success;
					}

					bool recreateBoth = false;
					if (serverEntry != null)
					{
						// check that the local and remote entries are the same 
						// only do this for files
						if (localPathType == FileSystemObjectType.File)
						{
							string md5 = String.Empty;
							try
							{
								trace.Log(FunctionTraceLevel.Verbose, "Fetching MD5 of file '{0}'", newPath);
								md5 = CalculateLocalFileHash(newPath);
							}
							catch (Exception ex)
							{
								SfResult result = SfResult.Failure;
								if ((ex is IOException) && FileUpload.IsFileLocked(newPath))
								{
									trace.Error($"Failed to get MD5 hash for the local file '{newPath}' is locked by another process.");

									_syncEngineService.AddErrorToGlobalPrime(newPath, FileErrorCode.TargetFileIsLocked);

									result = SfResult.Error_SharingViolation;
								}
								else
								{
									trace.Error($"Failed to get MD5 hash for the local file '{newPath}'");
									trace.Except(ex);
								}
								trace.Exit();

								return result;
							}
						
							if (md5 != serverEntry.Hash) //if the server MD5 is not the same as the local MD5, recreate both
							{
								trace.Error(string.Format("Hashes differ: local MD5: {0}; remote MD5: {1}", md5, serverEntry.Hash));
								recreateBoth = true;
							}
						}
						if (!recreateBoth)
						{
							//First, create the new file info
							StorageFile newStorageFile;
							if (localPathType == FileSystemObjectType.File)
							{
								FileInfo newFileInfo = new FileInfo(newPath);
								newStorageFile = StorageFile.FileLocal(newPath, string.Empty, newFileInfo);
							}
							else
							{
								DirectoryInfo newFolderInfo = new DirectoryInfo(newPath);
								newStorageFile = StorageFile.FolderLocal(newPath, string.Empty, newFolderInfo);
							}
							// Normalizing may rename the local item, so newPath is re-read
							// afterwards.
							if (!newStorageFile.NormalizeNameForMeldaRix())
							{
								trace.Exit();
								return SfResult.DatabaseFail;
							}
							newPath = newStorageFile.LocalFullPath;

							string fileId = serverEntry.ID;
							string streamId = "";
							if ((localPathType == FileSystemObjectType.File) && (this._apiHelper is RestV3Helper))
							{
								streamId = serverEntry.StreamId;
							}
							// A move into another folder is made in the cloud too, before the rename.
							bool moved = true;
							string newParentPath = Path.GetDirectoryName(newPath);
							if (!newParentPath.LocalPathsEqual(Path.GetDirectoryName(oldPath)))
							{
								string newParentId = newParentPath.LocalPathsEqual(_job.LocalFolderPath) ? _job.FolderId : _prime.Select<SFPrimeFolder>(newParentPath)?.ID;
								_apiHelper.Invoke(() => { moved = newParentId != null && _apiHelper.API.MoveFile(fileId, newParentId); }, true);
							}

							if (moved)
							{
								_apiHelper.Invoke(() =>
								{
									serverEntry.FileName = _apiHelper.API.RenameFile(fileId, streamId, Path.GetFileName(newPath));
								}, true);
							}

							// A failed move or rename falls back to treating both paths as updates
							// instead of returning an error.
							if (!moved || !_apiHelper.Success)
							{
								trace.Error("RenameFile '{0}': API.RenameFile() to '{1}' failed with code {2}. {3}",
									        oldPath, newPath, _apiHelper.ErrorCode, _apiHelper.ErrorMessage);

								recreateBoth = true;
							}
							else
							{
								//rename locally
								try
								{
									string localName = Path.GetFileName(newPath);
									string remoteName = serverEntry.FileName; // after renaming on cloud, the name is the same, but potentially decorated

									// The server may return a decorated name; ordinal comparison
									// means even a case-only difference renames the local item to
									// match.
									if (!localName.Equals(remoteName))
									{
										trace.Log(FunctionTraceLevel.Normal, "The server did conflict resolution and returned a new name.");

										// perform a rename on the local file, don't worry about rename of folder, because content below it is supposed to be in sync
										string newLocalPath = Path.Combine(Path.GetDirectoryName(newPath), remoteName);
										using (new UnderConstructionState(_underConstruction, newLocalPath))
										{
											trace.Log(FunctionTraceLevel.Normal, $"Renaming locally from '{newPath}' to '{newLocalPath}'.");
											Directory.Move(newPath, newLocalPath);
										}
										localName = remoteName;
										newPath = newLocalPath;
									}

									// Overlays are moved to the final local name before the new
									// overlay value is set from the checkout record of the old
									// path.
									_job.Overlays.Rename(oldPath, localName);
									if(localPathType == FileSystemObjectType.Folder)
									{
										_dashboard.CICO.ClearCheckOutStateForFolder(oldPath);
									}

									var oldStatus = GetCheckoutStatusFromDb(oldPath);
									if (oldStatus == null || oldStatus == SFCheckedOutState.NotCheckedOut)
									{
										_job.Overlays.Set(newPath, Overlay.Synced);
									}
									else
									{
										_job.Overlays.Set(newPath, Overlay.CheckedOut);
									}
								}
								catch (Exception ex)
								{
									trace.Except(ex);
								}

								newPath.Remove(newPath.LastIndexOf(Path.DirectorySeparatorChar));

								//update prime DB to new path
								try
								{
									trace.Log(FunctionTraceLevel.Verbose, "Deleting prime file for {0}", oldPath);
									// The old record is deleted before the new one is written; if
									// the write below fails, the item has no record and
									// DatabaseFail is returned.
									_prime.Delete(oldPath);
								}
								catch (Exception ex)
								{
									trace.Error("Delete old '{0}' from SFPrimeDatabase failed.", oldPath);
									trace.Except(ex);
									trace.Exit();
									return SfResult.DatabaseFail;
								}

								try
								{
									if (localPathType == FileSystemObjectType.File)
									{
										FileInfo localFile = new FileInfo(newPath);
										// A file is recorded with the server entry returned by the
										// rename and its current local write time.
										_prime.UpdateOrInsert(serverEntry, newPath, localFile.LastWriteTimeUtc.Ticks);
									}
									else
									{
										DirectoryEntry4 newEntry = null;
										_apiHelper.Invoke(() =>
										{
											trace.Log(FunctionTraceLevel.Normal, "Getting info for '{0}'", serverEntry.ID);
											// A folder is read again from the server so its record
											// carries a fresh entry for the new name.
											newEntry = _apiHelper.API.GetItemInfo(serverEntry.ID);
											
										}, true);

										if (!_apiHelper.Success)
										{
											trace.Error("RenameFile '{0}': API.GetItemInfo2() for getting server entry (ID = {1}) (before prime update) failed with code {2}. {3}",
											            oldPath, serverEntry.ID, _apiHelper.ErrorCode, _apiHelper.ErrorMessage);

											trace.Exit();

											return _apiHelper.Result;
										}

										DirectoryInfo localFolder = new DirectoryInfo(newPath);
										_prime.UpdateOrInsert(newEntry, newPath, localFolder.LastWriteTimeUtc.Ticks);
									}
								}
								catch (Exception ex)
								{
									trace.Error("Update new '{0}' from SFPrimeDatabase failed.", newPath);
									trace.Except(ex);
									trace.Exit();
									return SfResult.DatabaseFail;
								}
							}
							// Moves any checkout record to the new path; this runs even when
							// recreateBoth was set above.
							RenameCheckedOutFileOnDashboard(oldPath, newPath);
							// When we process a nested folder containing a file on Mac, we will receive renames before creates
							// In that case we need to do a creation, so files inside folders are present
							if ((localPathType.HasValue) && (localPathType.Value == FileSystemObjectType.Folder))
							{
								// A folder's contents are then synced as if newly created.
								OnUpdateFile(newPath, created: true);
							}
						}
					}
					else // case: the earlier local file or folder isn't on MeldaRix
					{
						if (localPathType == FileSystemObjectType.File)
						{
							// The old path is not on the server, so any queued transfer for it is
							// cancelled and the new path is handled as a creation.
							CancelTransfersForDeletedFile(oldPath);
						}
						OnUpdateFile(newPath, created: true);
					}

					if (recreateBoth)
					{
						// The old path no longer exists, so its update goes through the prime-only
						// route; the new path is handled as an existing item.
						OnUpdateFile(oldPath);
						OnUpdateFile(newPath);
					}
				}
				else // newPath refers to neither a file nor a folder
				{
					DirectoryEntry4 serverEntry;
					trace.Log(FunctionTraceLevel.Normal, "Renaming non-existing local file or folder from '{0}' to '{1}", oldPath, newPath);
					if (!GetItemByPath(oldPath, out serverEntry))
					{
						trace.Error("GetDirectoryEntry() for '{0}': failed with code {1}.", oldPath, _apiHelper.Result);
						trace.Exit();
						return _apiHelper.Result;
					}
					bool deleteResult = false;
					// Neither path is on the server, so only the prime records for both are
					// dropped and Success is returned.
					if (serverEntry == null)
					{
						//delete from prime without real touch
						newPath.Remove(newPath.LastIndexOf(Path.DirectorySeparatorChar));
						try
						{
							trace.Log(FunctionTraceLevel.Verbose, "Deleting prime file for {0} and {1}", oldPath, newPath);
							_prime.Delete(oldPath);
							_prime.Delete(newPath);
						}
						catch (Exception ex)
						{
							trace.Error("Delete old '{0}' and new '{1}' from SFPrimeDatabase failed.", oldPath, newPath);
							trace.Except(ex);
							trace.Exit();
							return SfResult.DatabaseFail;
						}
						trace.Exit();
						return SfResult.Success;
					}

					//check cloud type
					if (serverEntry.Type.ToLower() == "folder")
					{//delete folder from cloud
						trace.Log(FunctionTraceLevel.Normal, "Deleting SF folder '{0}'", serverEntry.ID);
						_apiHelper.Invoke(() =>
						{
							deleteResult = _apiHelper.API.DeleteFolder(serverEntry.ID, false);
						}, true);
						if (!_apiHelper.Success || (deleteResult == false))
						{
							trace.Error("RenameFile '{0}': API.DeleteFolder() returned {1} Failed with code {2}. {3}",
							      oldPath, deleteResult, _apiHelper.ErrorCode, _apiHelper.ErrorMessage);
							
							trace.Exit();
							
							return _apiHelper.Result;
						}
						// Recorded so the dashboard update below uses the folder or file removals.
						localPathType = FileSystemObjectType.Folder;
					}
					else
					{//delete file from cloud
						trace.Log(FunctionTraceLevel.Normal, "Deleting SF file '{0}'", serverEntry.ID);
						_apiHelper.Invoke(() =>
						{
							deleteResult = _apiHelper.API.DeleteFile(serverEntry.ID);
						}, true);
						if (!_apiHelper.Success || (deleteResult == false))
						{
							trace.Error("RenameFile '{0}': API.DeleteFile() returned {1} Failed with code {2}. {3}",
											oldPath, deleteResult, _apiHelper.ErrorCode, _apiHelper.ErrorMessage);
							trace.Exit();
							return _apiHelper.Result;
						}
						localPathType = FileSystemObjectType.File;
					}

					//prime the cloud
					newPath.Remove(newPath.LastIndexOf(Path.DirectorySeparatorChar));
					try
					{
						trace.Log(FunctionTraceLevel.Verbose, "Deleting prime file for {0} and {1}", oldPath, newPath);
						// Both records are dropped after the server delete; an error here returns
						// DatabaseFail even though the server item is already gone.
						_prime.Delete(oldPath);
						_prime.Delete(newPath);
					}
					catch (Exception ex)
					{
						trace.Error("Delete old '{0}' and new '{1}' from SFPrimeDatabase failed.", oldPath, newPath);
						trace.Except(ex);
						trace.Exit();
						return SfResult.DatabaseFail;
					}
				}
				//update global database
				try
				{
					// Runs after every branch that did not return early.
					if (localPathType.HasValue)
					{
						string oldFileToCheck = oldPath;
						string newFileToCheck = newPath;
						if (localPathType.Value == FileSystemObjectType.Folder)
						{
                            // For folders, the length is measured on the prime database's journal
                            // file inside the folder rather than on the folder path itself.
                            oldFileToCheck = Path.Combine(oldPath, Globals.SFPrimeFilename + Globals.SFPrimeExtensionRollbackJournal);
                            newFileToCheck = Path.Combine(newPath, Globals.SFPrimeFilename + Globals.SFPrimeExtensionRollbackJournal);
                        }

						// When the old path was too long and the new one fits, old entries are
						// removed instead of renamed. Example: limit 260, old 262 and new 250
						// remove; old 250 and new 240 rename file entries, or clear folder errors
						// for folders.
						if (oldFileToCheck.Length >= Settings.FileSystem.MaxPathLength && newFileToCheck.Length < Settings.FileSystem.MaxPathLength)
						{
							trace.Log(FunctionTraceLevel.Normal, "Delete: writing to global database DeleteFileByPath'{0}'", oldPath);
							if (localPathType.Value == FileSystemObjectType.Folder)
							{
								_dashboard.RecentFiles.RemoveFolderPath(oldPath);
								_dashboard.ErrorFiles.RemoveFolderPath(oldPath);
							}
							else
							{
								_dashboard.RecentFiles.RemoveLocalPath(oldPath);
								_dashboard.ErrorFiles.RemoveLocalPath(oldPath);
							}

							_syncEngineService.RemoveNotificationsForItemFromGlobalPrime(oldPath);
						}
						else
						{
							trace.Log(FunctionTraceLevel.Normal, "Rename: writing to global database RenameFileByPath replace oldPath'{0}' to newPath '{1}'", oldPath, newPath);
							if (localPathType.Value == FileSystemObjectType.Folder)
							{
								// Remove any files with this folder path
								ClearFolderErrorFromDashboard(oldPath);
							}
							else
							{
								_dashboard.RecentFiles.RenameFile(oldPath, newPath, DateTime.UtcNow);
								_dashboard.ErrorFiles.RenameFile(oldPath, newPath);
							}
							_syncEngineService.RemoveNotificationsForItemFromGlobalPrime(oldPath);
						}
					}
				}
				catch (Exception ex)
				{
					trace.Error("Failed to update sf global prime database for file or folder oldPath '{0}' and newPath '{1}', ex: {2}", oldPath, newPath, ex);
				}
			}
			catch (SyncJobHaltedException)
			{
				throw;
			}
			catch (Exception e)
			{
				trace.Error("Rename operation for '{0}' failed.", oldPath);
				trace.Except(e);
				trace.Exit();
				return SfResult.DatabaseFail;
			}
			trace.Exit();
			return SfResult.Success;
		}

		// Moves the dashboard recents file between the old path and new path, if an entry exists
		// that can be expeded to checked out, etc.
		// The storage processor is us (this class) so this context makes sense.
		private bool RenameCheckedOutFileOnDashboard(string oldPath, string newPath)
		{
			var oldCOFile = _dashboard.CICO.ClearCheckOutState(oldPath);
			if (oldCOFile == null)
			{
				return false;
			}
			var newCOFile = new CheckedOutFile(newPath, oldCOFile.CheckoutExpiresAtUtc, oldCOFile.CheckedOutBySelf, oldCOFile.LockId);
			_dashboard.CICO.SetCheckOutState(newCOFile);
			return true;
		}

		/// <summary>
		/// Scans one folder's subtree and applies every change found, returning false if any change
		/// failed or an exception occurred. The scan result is not checked, so changes collected
		/// before a failed scan are still applied. Halts from OnUpdateFile are rethrown after the
		/// completed event is published.
		/// </summary>
		public bool OnMacFolderChanged(string fullPath)
		{
			FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

			bool result = true;
			try
			{
				OnCloudOrLocalCheckStarted();

				List<SyncFolderChange> changes;
				// The trailing separator is trimmed so the path compares equal to the job root and
				// matches prime keys.
				SfResult scanResult = ScanLocalFileSystem(fullPath.TrimEnd(Path.DirectorySeparatorChar), out changes);

				int appliedChanges = 0;
				int changesFailed = 0;
				foreach (var change in changes)
				{
					SfResult changeResult = OnUpdateFile(change);
					if (changeResult != SfResult.Success)
					{
						trace.Error(string.Format("Failed to apply change {0} {1}", changeResult, change));
						changesFailed++;
						result = false;
					}
					else
					{
						appliedChanges++;
					}
				}

				if (changes.Count > 0)
				{
					trace.Log(String.Format("Applied {0} changes, {1} failed under {2}", appliedChanges, changesFailed, fullPath));
				}
			}
			catch (SyncJobHaltedException)
			{
				throw;
			}
			catch (Exception e)
			{
				trace.Error("MacFolderChanged '{0}': System.Exception caught.", fullPath);
				trace.Except(e);
				result = false;
			}
			finally
			{
				OnCloudOrLocalCheckCompleted();
				trace.Exit();
			}
			return result;
		}
	}//end class SyncAlgorithm
}
