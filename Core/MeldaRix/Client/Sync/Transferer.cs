/*
 * Runs single-file downloads and uploads for the sync queue and records each outcome in the queue
 * item's Status, which is also the return value. DownloadAsync finds how many bytes an earlier
 * partial download left on disk and builds a plain or range-request downloader. It then opens a
 * write stream through GetStreamForDownload and either fetches over the network or, when offline,
 * copies an existing local copy. UploadAsync opens the source through GetStreamForUpload and
 * builds an upload specification. It resumes from a saved state file when TryLoadUploadStateAsync
 * finds one whose last-modified time matches the file. Both register their transfer object in a
 * shared, locked list while it runs, so setting Pause can pause or resume every running transfer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NullGuardEx;
using PCLStorage;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Downloaders;

using MeldaRix.Api.Client.Transfers.Uploaders;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Messages;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Sync
{
	using System.Collections.Immutable;

	using Newtonsoft.Json;

	/// <summary>
	/// Orchestrates downloads and uploads.
	/// </summary>
	public class Transferer : ITransferer
	{
		#region Private Fields

		/// <summary>
		/// Backing field for Pause. UploadAsync reads this field directly, while downloads read it
		/// through the property.
		/// </summary>
		private bool pause;

		/// <summary>
		/// Guards only the check-and-set of isSavingUploadState, so that overlapping progress
		/// callbacks start at most one state write at a time.
		/// </summary>
		private readonly object saveUploadStateLock = new object();

		/// <summary>
		/// Compared with the low 16 bits of an IOException's HResult in GetStreamForUpload to
		/// classify a failed open as a sharing violation.
		/// </summary>
		private const int HRESULTSharingViolation = 32;

		/// <summary>
		/// True while TrySaveUploadStateAsync is writing. Progress callbacks that arrive during
		/// that time return without saving, so those saves are dropped rather than queued.
		/// </summary>
		private bool isSavingUploadState;
		/// <summary>
		/// Pairs each running downloader or uploader with its queue item. Entries are added once
		/// the transfer object exists and removed in the finally blocks of DownloadAsync and
		/// UploadAsync. Every access in this class happens under transfererObjectLock.
		/// </summary>
		private readonly List<Tuple<TransfererBase, SyncQueueItem>> activeTransferObjects;
		
		/// <summary>
		/// Held while the active-transfer list is read, changed or walked, including while
		/// RefreshPausedStatus sends its status messages.
		/// </summary>
		private readonly object transfererObjectLock = new object();

		#endregion

		#region Events

		/// <summary>
		/// Raised only by DownloadAsync, after the download stream is closed and only when no
		/// exception reached its catch block; uploads do not raise it.
		/// </summary>
		public event EventHandler<DownloadFinishedEventArgs> TransferFinished;

		#endregion
		
		#region Public Properties

		/// <summary>
		/// Setting this, even to the value it already has, walks all active transfers through
		/// RefreshPausedStatus. Transfers created later pick up the value when they are created.
		/// </summary>
		public bool Pause
		{
			get
			{
				return this.pause;
			}
			set
			{
				// The field is assigned before the refresh because RefreshPausedStatus reads Pause
				// to decide between pausing and resuming.
				this.pause = value;
				this.RefreshPausedStatus();
			}
		}

		/// <summary>
		/// 8 * 1024 * 1024 = 8,388,608 bytes. Uploads smaller than this, or with fewer bytes
		/// uploaded so far, get no saved state file and so restart from zero. The cast to long
		/// comes before the multiplication, so the arithmetic is done in 64 bits.
		/// </summary>
		public static long MinimumFileSizeToResume = (long)8 * 1024 * 1024;

		#endregion

		#region Private Properties

		protected IAppService AppService { get; set; }

		#endregion

		#region Constructors

		public Transferer(IAppService appService)
		{
			// Stored without a null check; every transfer path dereferences it.
			this.AppService = appService;
			this.activeTransferObjects = new List<Tuple<TransfererBase, SyncQueueItem>>();
		}

		#endregion

		[Interceptor]
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		private void OnTransferFinished(LocalFile file, DownloadSyncQueueItem queueItem)
		{
			// The null-conditional call makes raising the event a no-op when nothing is
			// subscribed.
			this.TransferFinished?.Invoke(this, new DownloadFinishedEventArgs(file, queueItem));
		}

		/// <summary>
		/// Sends nothing for non-download types. The zone lookup runs only while RemoteFile.Zone is
		/// null; its result is written back to RemoteFile, so the stop event and later calls reuse
		/// it. Temp downloads are reported as external downloads, and all others carry the
		/// user-initiated flag.
		/// </summary>
		private async Task SendAnalyticsStartEvent(DownloadSyncQueueItem downloadSyncQueueItem)
		{
			if (!downloadSyncQueueItem.Type.IsDownload())
			{
				return;
			}

			//Some of our older implementations don't store the zone that we need in order to calculate the transfer rate in the remote file.
			//In order to correct for this we need to re-retrieve the remote file and set the zone, but we only need to do this once.
			if (downloadSyncQueueItem.RemoteFile.Zone == null)
			{
				// Re-fetches the item with Zone expanded; allowMissingValues is false for this
				// request.
				var remoteItem = await
					downloadSyncQueueItem.Client.Items.Get(downloadSyncQueueItem.RemoteFile.GetObjectUri(true),
						allowMissingValues: false).Expand(nameof(Item.Zone)).ExecuteAsync().ConfigureAwait(AppConfig.ContinueOnCapturedContext);
				downloadSyncQueueItem.RemoteFile.Zone = remoteItem.Zone;
			}

			var extension = MeldaRixAnalyticsService.GetLowercasePathExtension(downloadSyncQueueItem.RemoteFile.FileName);

			if (downloadSyncQueueItem.Type == TransferType.TempDownload)
			{
				this.AppService.ReportingService.SendEvent(EventAction.GetExternalDownloadFileStart(extension,
					downloadSyncQueueItem.RemoteFile.FileSizeBytes.GetValueOrDefault()));
			}
			else
			{
				this.AppService.ReportingService.SendEvent(EventAction.GetDownloadFileStart(downloadSyncQueueItem.Type.IsUserInitiated(),
					extension,
					downloadSyncQueueItem.RemoteFile.FileSizeBytes.GetValueOrDefault()));
			}
		}

		/// <summary>
		/// Rate is the remote file's full size divided by elapsed seconds. For example, 10,000,000
		/// bytes in 4,000 ms gives 10,000,000 / 4.0 = 2,500,000 bytes per second, truncated to int
		/// for the event.
		/// </summary>
		private void SendAnalyticsStopEvent(DownloadSyncQueueItem downloadSyncQueueItem, IStopwatch stopwatch)
		{
			if (!downloadSyncQueueItem.Type.IsDownload())
			{
				return;
			}
			var transferRate = downloadSyncQueueItem.RemoteFile.FileSizeBytes.GetValueOrDefault() / (stopwatch.ElapsedMilliseconds / 1000d);

			if (downloadSyncQueueItem.Type == TransferType.TempDownload)
			{
				this.AppService.ReportingService.SendEvent(EventAction.GetExternalDownloadFileFinish(downloadSyncQueueItem.RemoteFile.Zone, (int)transferRate));
			}
			else
			{
				this.AppService.ReportingService.SendEvent(EventAction.GetDownloadFileFinish(downloadSyncQueueItem.Type.IsUserInitiated(), downloadSyncQueueItem.RemoteFile.Zone, (int)transferRate));
			}
		}

		/// <summary>
		/// Exceptions thrown inside the main try are turned into a status by
		/// HandleDownloadException instead of reaching the caller. Work done before or after that
		/// block, such as locating the part file or renaming a finished temp file, can still throw
		/// out of this method.
		/// </summary>
		[Interceptor]
		public async Task<TransferStatus> DownloadAsync([CheckNull] DownloadSyncQueueItem downloadSyncQueueItem, SyncCancellationToken cancellationToken)
		{
			if (downloadSyncQueueItem == null)
			{
				throw new ArgumentNullException(nameof(downloadSyncQueueItem), $"[{typeof(CheckNullAttribute).Name}] {nameof(downloadSyncQueueItem)} is null.");
			}

			bool removePartFile = false;
			TransfererBase transferObj = null;

			// Resume offset is taken from the partial file on disk. It is reset to 0 when the
			// remote file does not support range requests, so both the downloader and the write
			// stream start from the beginning.
			var bytesAlreadyDownloaded = await this.GetBytesPreviouslyDownloaded(downloadSyncQueueItem);
			if (!downloadSyncQueueItem.RemoteFile.SupportsRangeRequest())
			{
				bytesAlreadyDownloaded = 0;
			}

			// The variable named asyncFileDownloader is the remote file cast to LocalFile. Items
			// whose remote file is not a LocalFile fail here, before any transfer is registered.
			var asyncFileDownloader = downloadSyncQueueItem.RemoteFile as LocalFile;

			if (asyncFileDownloader == null)
			{
				downloadSyncQueueItem.Status = TransferStatus.Failed;
				return downloadSyncQueueItem.Status;
			}

			IMessageProxy messageProxy = this.AppService.MessageProxy;

			try
			{
				downloadSyncQueueItem.Status = TransferStatus.Active;

				if (downloadSyncQueueItem.Type.IsSyncDownload())
				{
					// With a null FileSizeBytes the lifted comparison below is false, so a file of
					// unknown size passes the free-space check. A thrown disk-full exception is
					// classified by the catch block like any other failure.
					long? fileSize = downloadSyncQueueItem.RemoteFile.FileSizeBytes;
					long availableSpace = this.AppService.LocalStorageService.GetAvailableStorage();

					if (fileSize > availableSpace)
					{
						throw new MeldaRixDiskFullException();
					}
				}

				// Only temp downloads have their target file deleted here. This clears the way for
				// the FailIfExists rename after a successful download.
				await this.DeleteExistingFile(downloadSyncQueueItem);

				AsyncFileDownloader downloader = await this.GetDownloader(downloadSyncQueueItem, bytesAlreadyDownloaded);
				transferObj = downloader;
				// Registered before the pause state is applied, so a later change to Pause reaches
				// this downloader too.
				this.AddTransfer(transferObj, downloadSyncQueueItem);
				this.SetDownloadTransferObjectStatus(downloader, downloadSyncQueueItem);

				if (downloadSyncQueueItem.Type.IsSyncDownload())
				{
					// Sync downloads clear LocalFilePath before the stream is opened. An offline
					// copy in DownloadOfflineAsync therefore falls back to TemporaryLocalFilePath.
					asyncFileDownloader.LocalFilePath = null;
				}

				// The using block closes the stream before OnTransferFinished runs and before a
				// temp file is renamed.
				using (var fileStream = await this.GetStreamForDownload(downloadSyncQueueItem, bytesAlreadyDownloaded, useTemporarySandbox: false).ConfigureAwait(AppConfig.ContinueOnCapturedContext))
				{
					await this.SendAnalyticsStartEvent(downloadSyncQueueItem).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
					if (messageProxy != null)
					{
						// Adds bytesAlreadyDownloaded so resumed downloads report overall
						// progress. For example, 3,000,000 bytes on disk plus 500,000 fetched this
						// session reports 3,500,000 of the total. The event marked Complete is not
						// broadcast.
						downloader.OnTransferProgress += (sender, args) =>
						{
							downloadSyncQueueItem.Status = TransferStatus.Active;
							TransferStatusMessage transferStatus = new TransferStatusMessage(downloadSyncQueueItem, downloadSyncQueueItem.Status, new TransferProgress
							{
								TotalBytes = downloadSyncQueueItem.RemoteFile.FileSizeBytes.GetValueOrDefault(),
								BytesTransferred = bytesAlreadyDownloaded + args.Progress.BytesTransferred,
							});
							if (!args.Progress.Complete)
							{
								SyncService.BroadcastTransferMessage(messageProxy, transferStatus);
							}
						};
					}

					// ProgressHandler is a weak reference and is attached only if its target is
					// still alive.
					if (downloadSyncQueueItem.ProgressHandler != null && downloadSyncQueueItem.ProgressHandler.TryGetTarget(out EventHandler<TransferEventArgs> progressHandler))
					{
						downloader.OnTransferProgress += progressHandler;
					}

					var networkStopWatch = Stopwatch.StartNew();
					if (this.AppService.ConnectionService.IsConnected())
					{
						await downloader.DownloadToAsync(fileStream, cancellationToken: cancellationToken).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
						downloadSyncQueueItem.Status = TransferStatus.Complete;

						if (downloadSyncQueueItem.Type.IsSyncDownload())
						{
							// Set sync date
							asyncFileDownloader.LastSyncDate = DateTimeOffset.Now;
							asyncFileDownloader.SyncState = SyncState.Synced;
							await this.AppService.ItemService.InsertOrUpdate(asyncFileDownloader.Id, asyncFileDownloader).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
						}
					}
					else
					{
						downloadSyncQueueItem.Status = await this.DownloadOfflineAsync(downloadSyncQueueItem, asyncFileDownloader, fileStream).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
					}
					// Timing and the stop event cover both the network download and the offline
					// copy.
					networkStopWatch.Stop();
					this.SendAnalyticsStopEvent(downloadSyncQueueItem, networkStopWatch);
				}

				this.OnTransferFinished(asyncFileDownloader, downloadSyncQueueItem);
			}
			catch (Exception exception)
			{
				this.HandleDownloadException(exception, downloadSyncQueueItem, cancellationToken, out removePartFile);
			}
			finally
			{
				// Runs on every path, so the list does not keep a transfer that has ended, whether
				// it succeeded, failed or was cancelled.
				this.RemoveTransferer(transferObj);
			}

			// Set only by a user cancel. Deletion happens outside the try, after the stream has
			// been closed.
			if (removePartFile)
			{
				await this.AppService.LocalStorageService.DeletePartFileAsync(asyncFileDownloader, downloadSyncQueueItem.User as User).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
			}

			// Temp downloads are written under TempName and moved to LocalPath only once they are
			// Complete. A missing temp file turns the result into Failed, and rename errors are
			// not caught here.
			if (downloadSyncQueueItem.Status == TransferStatus.Complete &&
				downloadSyncQueueItem is TempDownloadQueueItem tempDownloadQueueItem)
			{
				var file = await this.AppService.LocalStorageService.GetFileAsync(tempDownloadQueueItem.TempName, false);

				if (file != null)
				{
					await file.RenameAsync(tempDownloadQueueItem.LocalPath, NameCollisionOption.FailIfExists);
				}
				else
				{
					downloadSyncQueueItem.Status = TransferStatus.Failed;
				}
			}

			return downloadSyncQueueItem.Status;
		}

		/// <summary>
		/// Reads the size of the temp file for temp downloads, or of the part file otherwise. Any
		/// exception from the file-info lookup, such as a missing file, gives 0 and so a fresh
		/// download.
		/// </summary>
		private async Task<long> GetBytesPreviouslyDownloaded(DownloadSyncQueueItem downloadSyncQueueItem)
		{
			string path;
			if (downloadSyncQueueItem is TempDownloadQueueItem tempDownloadQueueItem) path = tempDownloadQueueItem.TempName;
			else path = await this.AppService.LocalStorageService.GetPathForPartFileAsync(downloadSyncQueueItem.RemoteFile as LocalFile, downloadSyncQueueItem.User as User);

			try
			{
				IFileInfoService fileInfoService = ServiceLocator.Current.GetInstance<IFileInfoService>();
				IFileInfo info = await fileInfoService.GetFileInfoAsync(path);
				return info.Length;
			}
			catch (Exception)
			{
				return 0L;
			}
		}

		/// <summary>
		/// Lookup errors are not caught here; delete errors are reported and swallowed, so the
		/// download still proceeds.
		/// </summary>
		private async Task DeleteExistingFile(DownloadSyncQueueItem downloadSyncQueueItem)
		{
			if (!(downloadSyncQueueItem is TempDownloadQueueItem tempDownloadQueueItem))
			{
				return;
			}

			var file = await this.AppService.LocalStorageService.GetFileAsync(tempDownloadQueueItem.LocalPath);

			try
			{
				if (file != null)
				{
					await file.DeleteAsync();
				}
			}
			catch (Exception exception)
			{
				this.AppService.ReportingService.HandledException(exception);
			}
		}

		/// <summary>
		/// Uses a range request only when there are bytes to resume and the server supports ranges.
		/// Otherwise the item's own Client downloads the whole file.
		/// </summary>
		private async Task<AsyncFileDownloader> GetDownloader(DownloadSyncQueueItem downloadSyncQueueItem, long startIndex)
		{
			if (startIndex > 0 && downloadSyncQueueItem.RemoteFile.SupportsRangeRequest())
			{
				return await this.GetDownloaderForRangeRequest(downloadSyncQueueItem, startIndex);
			}

			return downloadSyncQueueItem.Client.GetAsyncFileDownloader(
				downloadSyncQueueItem.RemoteFile);
		}

		/// <summary>
		/// A TaskCanceledException during cancel or stop becomes Removed plus part-file deletion
		/// for a cancel, or Skipped with LastTry reset for a stop. Other failures are retried as
		/// Skipped while attempts remain. With MaxRetries 3, failures at attempts 0, 1 and 2 skip
		/// and count up to 3, and the next one falls through to Failed or FatalFailure.
		/// </summary>
		private void HandleDownloadException(Exception exception, DownloadSyncQueueItem downloadSyncQueueItem, SyncCancellationToken cancellationToken, out bool removePartFile)
		{
			removePartFile = false;
			if (exception is TaskCanceledException && cancellationToken.IsCancelOrStopRequested)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					removePartFile = true;
					this.AppService.LoggingService.Info(exception, "[Sync] Download cancelled.");

					downloadSyncQueueItem.Status = TransferStatus.Removed;
				}
				else
				{
					this.AppService.LoggingService.Info(exception, "[Sync] Download stopped.");
					downloadSyncQueueItem.Status = TransferStatus.Skipped;
					downloadSyncQueueItem.LastTry = DateTimeOffset.MinValue;
				}
			}
			else if (downloadSyncQueueItem.FailedAttempts < this.AppService.SyncConfig.MaxRetries && downloadSyncQueueItem.Type.IsDownload() && !exception.IsFatalTransferException())
			{
				downloadSyncQueueItem.FailedAttempts += 1;
				this.AppService.LoggingService.Error(exception, "[Sync] Download skipped - Attempt " + downloadSyncQueueItem.FailedAttempts);
				downloadSyncQueueItem.Status = TransferStatus.Skipped;
			}
			else
			{
				this.AppService.LoggingService.Error(exception, "[Sync] Download failed.");

				var odataException = exception as ODataException;
				downloadSyncQueueItem.ErrorMessage = odataException?.Message ?? CoreAppResources.Current.FailedToExecuteAction;

				// An OData code of 400 marks the item FatalFailure; every other final failure is
				// Failed.
				if (odataException != null && (int)odataException.Code == 400)
				{
					downloadSyncQueueItem.Status = TransferStatus.FatalFailure;
				}
				else
				{
					downloadSyncQueueItem.Status = TransferStatus.Failed;
				}
			}
		}

		/// <summary>
		/// Fetches a fresh download specification through AppService.MeldaRixClient rather than the
		/// item's Client. End is the inclusive last byte: a 1,000-byte file resumed at 400 requests
		/// bytes 400 to 999. A null size gives End 0.
		/// </summary>
		private async Task<AsyncFileDownloader> GetDownloaderForRangeRequest(DownloadSyncQueueItem downloadSyncQueueItem, long startIndex)
		{
			var downloadSpecification = await this.AppService.MeldaRixClient.Items.Download(downloadSyncQueueItem.RemoteFile.url, false, false, false).Expect<DownloadSpecification>().ExecuteAsync();

			var downloaderConfig = new DownloaderConfig
			{
				RangeRequest = new RangeRequest
				{
					Begin = startIndex,
					End = (downloadSyncQueueItem.RemoteFile.FileSizeBytes == null) ? 0 : (downloadSyncQueueItem.RemoteFile.FileSizeBytes - 1)
				}
			};

			return this.AppService.MeldaRixClient.GetAsyncFileDownloader(downloadSpecification, downloaderConfig);
		}

		private void SetDownloadTransferObjectStatus(AsyncFileDownloader downloader, DownloadSyncQueueItem downloadSyncQueueItem)
		{
			// Applies the pause state current at creation time; later changes arrive through
			// RefreshPausedStatus.
			if (this.Pause)
			{
				downloader.Pause();
				downloadSyncQueueItem.IsPaused = true;
			}
			else
			{
				downloader.Resume();
				downloadSyncQueueItem.IsPaused = false;
			}
		}

		/// <summary>
		/// Copies the file found at the local or temporary path into the download stream in
		/// 16,384-byte chunks and returns Complete once the source is exhausted. With no path it
		/// returns Skipped without writing. Each broadcast carries the byte count of the chunk just
		/// written.
		/// </summary>
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		private async Task<TransferStatus> DownloadOfflineAsync([CheckNull] DownloadSyncQueueItem downloadSyncQueueItem, LocalFile file, Stream fileStream)
		{
			if (downloadSyncQueueItem == null)
			{
				throw new ArgumentNullException(nameof(downloadSyncQueueItem), $"[{typeof(CheckNullAttribute).Name}] {nameof(downloadSyncQueueItem)} is null.");
			}

			string localPath = file.LocalFilePath ?? file.TemporaryLocalFilePath;

			if (string.IsNullOrEmpty(localPath))
			{
				return TransferStatus.Skipped;
			}

			IMessageProxy messageProxy = this.AppService.MessageProxy;

			Stream source = await this.AppService.LocalStorageService.OpenFileStreamForReadAsync(localPath, this.AppService.CurrentUser).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

			try
			{
				var buffer = new byte[16384];
				int bytesRead;

				while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(AppConfig.ContinueOnCapturedContext)) > 0)
				{
					await fileStream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

					if (messageProxy != null)
					{
						downloadSyncQueueItem.Status = TransferStatus.Active;
						TransferStatusMessage transferStatus = new TransferStatusMessage(downloadSyncQueueItem, downloadSyncQueueItem.Status, new TransferProgress
						{
							TotalBytes = file.FileSizeBytes.GetValueOrDefault(),
							BytesTransferred = bytesRead,
						});
						SyncService.BroadcastTransferMessage(messageProxy, transferStatus);
					}
				}
			}
			finally
			{
				// ReSharper disable once ConstantNullCoalescingCondition
				source?.Dispose();
			}

			return TransferStatus.Complete;
		}

		/// <summary>
		/// Uploads a file.
		/// </summary>
		[Interceptor]
		public async Task<TransferStatus> UploadAsync([CheckNull] UploadSyncQueueItem uploadSyncQueueItem, SyncCancellationToken cancellationToken)
		{
			if (uploadSyncQueueItem == null)
			{
				throw new ArgumentNullException(nameof(uploadSyncQueueItem), $"[{typeof(CheckNullAttribute).Name}] {nameof(uploadSyncQueueItem)} is null.");
			}

			// The status is set to Active before any work, and the catch blocks below replace it
			// with the outcome. GetStreamForUpload has already reported a null stream, so that
			// case only needs a status here.
			uploadSyncQueueItem.Status = TransferStatus.Active;
			IMessageProxy messageProxy = this.AppService.MessageProxy;

			TransfererBase transferObj = null;
			Stream fileStream = null;

			try
			{
				// Get file stream
				fileStream = await this.GetStreamForUpload(uploadSyncQueueItem).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

				if (fileStream == null)
				{
					this.AppService.LoggingService.Info("[Sync] Upload: stream was null");
					uploadSyncQueueItem.Status = TransferStatus.FatalFailure;
					// The return inside the try still runs the finally block, which then has no
					// stream to dispose and no transfer to remove.
					uploadSyncQueueItem.RequeueIfFailed = false;
					return uploadSyncQueueItem.Status;
				}

				// new Uri throws on a malformed DestinationUri, and that lands in the general
				// catch as Failed.
				UploadSpecificationRequest uploadSpecificationRequest = new UploadSpecificationRequest
				{
					FileName = uploadSyncQueueItem.TransferQueueItem.FileName,
					FileSize = uploadSyncQueueItem.TransferQueueItem.FileSize,
					Parent = new Uri(uploadSyncQueueItem.TransferQueueItem.DestinationUri),
					Tool = uploadSyncQueueItem.Client.Configuration.ToolName,
					Details = uploadSyncQueueItem.TransferQueueItem.Details,
					ForceUnique = uploadSyncQueueItem.TransferQueueItem.ForceUnique
				};

				var capabilities = CapabilityService.GetCapabilities(new ODataObject { url = uploadSpecificationRequest.Parent });
				var providerCapabilities = capabilities.Select(x => x.Value).ToList();
				// When the parent has known capabilities they are sent, and Details is dropped
				// unless notes on upload are allowed. With no known capabilities, Details is sent
				// unchanged.
				if (providerCapabilities.Any())
				{
					uploadSpecificationRequest.ProviderCapabilities = providerCapabilities;

					if (providerCapabilities.All(i => i.Name != CapabilityName.AllowNotesOnUpload))
					{
						uploadSpecificationRequest.Details = null;
					}
				}

				if (uploadSyncQueueItem.TransferQueueItem.ForceOverwrite)
				{
					// Only ever switches overwrite on; without ForceOverwrite the request keeps
					// its default.
					uploadSpecificationRequest.Overwrite = true;
				}

				var extension = MeldaRixAnalyticsService.GetLowercasePathExtension(uploadSyncQueueItem.TransferQueueItem.FileName);

				this.AppService.ReportingService.SendEvent(EventAction.GetUploadFile(extension, uploadSyncQueueItem.TransferQueueItem.FileSize));

				// Its LastModified both validates a loaded state and is stored with each saved
				// state.
				var fileInfo = await this.AppService.FileInfo.GetFileInfoAsync(uploadSyncQueueItem.TransferQueueItem.LocalFilePath).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

				// Load upload state
				var uploadState = await this.TryLoadUploadStateAsync(uploadSyncQueueItem, fileInfo).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

				var uploaderConfig = new FileUploaderConfig
				{
					NumberOfThreads = this.AppService.SyncConfig.NumberOfThreads,
				};

				AsyncUploaderBase fileUploader;
				// Resumes only when a saved state has an upload specification; otherwise a new
				// upload starts from byte 0.
				if (uploadState?.UploadSpecification == null)
				{
					fileUploader = uploadSyncQueueItem.Client.GetAsyncFileUploader(uploadSpecificationRequest, fileStream, uploaderConfig);
				}
				else
				{
					fileUploader = uploadSyncQueueItem.Client.GetAsyncFileUploader(uploadState, uploadSpecificationRequest, fileStream, uploaderConfig);
				}

				transferObj = fileUploader;
				this.AddTransfer(fileUploader, uploadSyncQueueItem);

				if (this.pause)
				{
					fileUploader.Pause();
					uploadSyncQueueItem.IsPaused = true;
				}
				else
				{
					fileUploader.Resume();
					uploadSyncQueueItem.IsPaused = false;
				}

				// On each progress event a scaling uploader starts a fire-and-forget save of its
				// specification and last consecutive byte. TrySaveUploadStateAsync skips that save
				// below the size threshold or while another save is running.
				fileUploader.OnTransferProgress += (sender, args) =>
				{
					var transferStatus = new TransferStatusMessage(uploadSyncQueueItem, TransferStatus.Active, args.Progress);

					if (fileUploader is AsyncScalingFileUploader)
					{
						this.TrySaveUploadStateAsync(uploadSyncQueueItem, fileInfo, new ActiveUploadState(fileUploader.UploadSpecification, fileUploader.LastConsecutiveByteUploaded)).Forget();
					}

					messageProxy?.Send(transferStatus);
				};

				IStopwatch networkStopWatch = Stopwatch.StartNew();
				UploadResponse uploadResponse = await fileUploader.UploadAsync(cancellationToken: cancellationToken).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
				networkStopWatch.Stop();

				UploadedFile uploadedFile = uploadResponse.FirstOrDefault();
				uploadSyncQueueItem.UploadedFile = uploadedFile;
				// A response with no uploaded file counts as Failed even though no exception was
				// thrown.
				uploadSyncQueueItem.Status = uploadedFile is null ? TransferStatus.Failed : TransferStatus.Complete;

				// A hash mismatch is only reported; the status stays Complete.
				if (!String.IsNullOrEmpty(uploadedFile?.LocalHash) && uploadedFile.LocalHash != uploadedFile.Hash)
				{
					// Track mismatched hashes
					this.AppService.ReportingService.HandledException(
						new HashMismatchException(
							uploadSpecificationRequest.Method.GetValueOrDefault(),
							uploadSpecificationRequest.Parent.Host,
							uploadedFile.LocalHash,
							uploadedFile.Hash));
				}

				// Same formula as the download stop event: total size divided by elapsed seconds.
				var transferRate = uploadSpecificationRequest.FileSize / (networkStopWatch.ElapsedMilliseconds / 1000d);
				this.AppService.ReportingService.SendEvent(
					EventAction.GetUploadFileFinish(
						uploadSyncQueueItem.TransferQueueItem.AnalyticsStorageZone, (int) transferRate));
			}
			catch (FileNotFoundException fofe)
			{
				this.AppService.LoggingService.Error(fofe, "[Sync] Upload FatalFailure - FileNotFound.");
				// This catch is listed first, so a missing file becomes FatalFailure even if
				// cancellation was requested.
				uploadSyncQueueItem.Status = TransferStatus.FatalFailure;
			}
			catch (Exception) when (cancellationToken.IsCancelOrStopRequested)
			{
				// Any exception raised while a cancel or stop is pending is treated as that
				// request. Downloads, by contrast, also require a TaskCanceledException.
				if (cancellationToken.IsCancellationRequested)
				{
					// Cancelled
					this.AppService.LoggingService.Info("[Sync] Upload cancelled");
					uploadSyncQueueItem.Status = TransferStatus.Removed;
				}
				else
				{
					// Stopped
					this.AppService.LoggingService.Info("[Sync] Upload stopped");
					uploadSyncQueueItem.Status = TransferStatus.Skipped;
					uploadSyncQueueItem.LastTry = DateTimeOffset.MinValue;
				}
			}
			catch (Exception exception)
			{
				// The first failure of a non-connection, non-NotSupported kind is reported with
				// its provider; later attempts are only logged. FailedAttempts is not changed in
				// this method.
				if (uploadSyncQueueItem.TransferQueueItem.FailedAttempts > 0 ||
					exception.IsConnectionError() ||
					(exception is NotSupportedException))
				{
					// Usually local machine issues
					// Don't bother sending a report for the first try
					this.AppService.LoggingService.Error(exception, $"Upload Failed - retry #{uploadSyncQueueItem.TransferQueueItem.FailedAttempts}");
				}
				else
				{
					// Track this exception
					this.AppService.ReportingService.HandledException(
						exception, 
						false,
						new KeyValuePair<string, string>("Provider", MeldaRixClient.GetProvider(new Uri(uploadSyncQueueItem.TransferQueueItem.DestinationUri))));
				}

				// The default is Failed. An OData code above 401 raises it to FatalFailure, so 401
				// stays retryable while 403 or 500 do not. The inner exception is checked too.
				uploadSyncQueueItem.Status = TransferStatus.Failed;
				var odataException = exception as ODataException ?? exception.InnerException as ODataException;

				if (odataException != null)
				{
					uploadSyncQueueItem.ODataExceptionReason = odataException.ExceptionReason.Enum;
					if ((int)odataException.Code > 401)
					{
						uploadSyncQueueItem.Status = TransferStatus.FatalFailure;
					}

					uploadSyncQueueItem.ErrorMessage = odataException.Message;
				}

				// Checked last, so an authentication failure overrides any OData-derived status
				// and message.
				if (exception is WebAuthenticationException)
				{
					uploadSyncQueueItem.Status = TransferStatus.FatalFailure;
					uploadSyncQueueItem.ErrorMessage = CoreAppResources.Current.UploadError_Unauthenticated;
				}
			}
			finally
			{
				// ReSharper disable once ConstantNullCoalescingCondition
				fileStream?.Dispose();

				// Unregistered after the stream is closed, on every path including the early
				// null-stream return.
				this.RemoveTransferer(transferObj);
			}

			return uploadSyncQueueItem.Status;
		}

		/// <summary>
		/// Returns null when the user's pending-upload folder is missing, the state file is absent,
		/// or the file was modified after the state was saved. Any exception, such as unreadable
		/// JSON, is reported and also gives null.
		/// </summary>
		private async Task<ActiveUploadState> TryLoadUploadStateAsync(UploadSyncQueueItem uploadSyncQueueItem, IFileInfo fileInfo)
		{
			// ReSharper disable once InconsistentNaming
			const string logTag = "[Sync] ";

			try
			{
				this.AppService.LoggingService.Info(logTag + "Loading upload state...");

				// Load upload state from disk if we have one
				IFolder tempFolder = await this.AppService.LocalStorageService.GetPendingUploadFolderForUserAsync(this.AppService.CurrentUser).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

				if (tempFolder == null)
				{
					this.AppService.LoggingService.Info($"{logTag}    Could not load upload state - {nameof(tempFolder)} is null");
					return null;
				}

				this.AppService.LoggingService.Info(logTag + "    Opening file to load upload state...");

				var fileExistsResult = await tempFolder.CheckExistsAsync(uploadSyncQueueItem.UploadStateFileName).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
				if (fileExistsResult != ExistenceCheckResult.FileExists)
				{
					this.AppService.LoggingService.Info(logTag + "    Upload state file does not exist");
					return null;
				}

				var uploadStateFileHandle = await tempFolder.GetFileAsync(uploadSyncQueueItem.UploadStateFileName).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
				var serializedUploadState = await uploadStateFileHandle.ReadAllTextAsync().ConfigureAwait(AppConfig.ContinueOnCapturedContext);
				PartialUploadInfo uploadInfo = JsonConvert.DeserializeObject<PartialUploadInfo>(serializedUploadState);

				this.AppService.LoggingService.Info(logTag + $"    Upload state loaded ({uploadInfo.UploadState.BytesUploaded})b");

				// An exact mismatch of modification times throws the state away, so a changed file
				// is uploaded from the start.
				if(uploadInfo.LastModified != fileInfo.LastModified)
				{
					this.AppService.LoggingService.Info(logTag + $"    The file has been modified ({uploadInfo.LastModified} -> {fileInfo.LastModified})");
					return null;
				}

				return uploadInfo.UploadState;
			}
			catch (Exception exception)
			{
				this.AppService.ReportingService.HandledException(exception);
			}

			return null;
		}

		/// <summary>
		/// Saves only when both the file size and the bytes uploaded reach MinimumFileSizeToResume.
		/// For a 20 MiB file, progress at 5 MiB is skipped and progress at 9 MiB is saved.
		/// </summary>
		private async Task TrySaveUploadStateAsync(UploadSyncQueueItem uploadSyncQueueItem, IFileInfo fileInfo, ActiveUploadState uploadState)
		{
			// ReSharper disable once InconsistentNaming
			const string logTag = "[Sync] ";

			// Save a state file if we have progress to save and we're not already saving state
			if ((uploadState == null) || (uploadSyncQueueItem.TransferQueueItem.FileSize < MinimumFileSizeToResume) || (uploadState.BytesUploaded < MinimumFileSizeToResume))
			{
				return;
			}

			lock (this.saveUploadStateLock)
			{
				if (this.isSavingUploadState)
				{
					return;
				}
				// Every return after this point clears the flag again, so one failed save does not
				// block later ones.
				this.isSavingUploadState = true;
			}

			this.AppService.LoggingService.Info(logTag + "Saving upload state...");

			// Without a specification there is nothing a later run could resume from.
			if (uploadState.UploadSpecification == null)
			{
				this.AppService.LoggingService.Info(logTag + "    No upload specification");
				this.isSavingUploadState = false;
				return;
			}

			try
			{
				IFolder tempFolder = await this.AppService.LocalStorageService.GetPendingUploadFolderForUserAsync(this.AppService.CurrentUser).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

				if (tempFolder == null)
				{
					this.AppService.LoggingService.Info($"{logTag}    Could not save upload state - {nameof(tempFolder)} is null");
					this.isSavingUploadState = false;
					return;
				}

				// Write the file contents
				this.AppService.LoggingService.Info(logTag + "    Opening file to save upload state...");

				// ReplaceExisting keeps only the latest progress. The saved content pairs the
				// state with the file's LastModified for the check in TryLoadUploadStateAsync.
				var uploadStateFile = await tempFolder.CreateFileAsync(uploadSyncQueueItem.UploadStateFileName, CreationCollisionOption.ReplaceExisting).ConfigureAwait(AppConfig.ContinueOnCapturedContext);

				this.AppService.LoggingService.Info($"{logTag}    Writing upload state ({uploadState.BytesUploaded}b) to file: {uploadStateFile.Name}");

				await uploadStateFile.WriteAllTextAsync(JsonConvert.SerializeObject(new PartialUploadInfo(uploadState, fileInfo.LastModified))).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
			}
			catch (IOException ioException)
			{
				this.AppService.LoggingService.Error(ioException, ioException.Message);
			}
			catch (Exception exception)
			{
				this.AppService.ReportingService.HandledException(exception);
			}

			// Reached after either catch, so a failed write still lets the next progress event try
			// again.
			this.isSavingUploadState = false;
		}

		/// <summary>
		/// Gets a stream to the source file. Implementations should return at the last position or beginning,
		/// whichever is valid.
		/// </summary>
		[Interceptor]
		protected virtual async Task<Stream> GetStreamForUpload([CheckNull] UploadSyncQueueItem uploadSyncQueueItem)
		{

			// Failures are reported and turned into a null return instead of an exception.
			// UploadAsync treats null as FatalFailure.
			if (uploadSyncQueueItem == null)
			{
				throw new ArgumentNullException(nameof(uploadSyncQueueItem), $"[{typeof(CheckNullAttribute).Name}] {nameof(uploadSyncQueueItem)} is null.");
			}

			try
			{
				var file = await this.AppService.LocalStorageService.GetFileAsync(uploadSyncQueueItem.TransferQueueItem.LocalFilePath).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
				// A missing file is announced through MessageProxy as FileNotFound before
				// returning null.
				if (file == null)
				{
					var fnfe = new FileNotFoundException("Item moved/deleted from disk.");
					this.AppService.MessageProxy.Send<UploadFailureMessage>(new UploadFailureMessage(uploadSyncQueueItem, fnfe, FailureReason.FileNotFound));

					return null;
				}

				return await file.OpenStreamForReadAsync().ConfigureAwait(AppConfig.ContinueOnCapturedContext);
			}
			catch (IOException ex)
			{
			    // With no message proxy, the error is only reported and no failure reason is
			    // worked out.
			    if (this.AppService.MessageProxy == null)
			    {
			        this.AppService.ReportingService.HandledException(ex);
			        return null;
			    }

                var failureReason = FailureReason.Unknown;
				// Masking with 65535 keeps the low 16 bits. An HResult of 0x80070020 gives 0x20,
				// which is 32 and so counts as a sharing violation.
				var hResult = ex.HResult & 65535;

				if (hResult == HRESULTSharingViolation)
				{
					failureReason = FailureReason.SharingViolation;
				}

				this.AppService.MessageProxy.Send<UploadFailureMessage>(new UploadFailureMessage(uploadSyncQueueItem, ex, failureReason));

				if (failureReason != FailureReason.SharingViolation)
				{
					// Don't track sharing violations.
					this.AppService.ReportingService.HandledException(ex);
				}
			}
			catch (Exception ex)
			{
				// Other errors are wrapped as FileNotFoundException only for reporting; the method
				// still returns null.
				var fnfe = new FileNotFoundException("Failed to retrieve file for upload.", ex);
				this.AppService.ReportingService.HandledException(fnfe);
			}

			return null;
		}

		/// <summary>
		/// Gets a stream to the destination file at a given position. Implementations should return
		/// a writable stream at the position given, or return an empty stream if one is not available.
		/// </summary>
		[Interceptor]
		public virtual async Task<Stream> GetStreamForDownload(DownloadSyncQueueItem syncQueueItem, long streamPosition, bool useTemporarySandbox)
		{
			// Logs and rethrows, so DownloadAsync's catch classifies stream failures.
			try
			{
				if (syncQueueItem is TempDownloadQueueItem temp)
				{
					var tempName = temp.TempName;
					var tempFolder = await PCLStorage.FileSystem.Current.GetFolderFromPathAsync(Path.GetDirectoryName(tempName)).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
					IFile tempFile = null;
					try
					{
						// Creating with FailIfExists and then falling back to OpenIfExists keeps
						// an existing partial temp file instead of replacing it.
						tempFile = await this.AppService.LocalStorageService.CreateProtectedFileAsync(tempFolder, Path.GetFileName(tempName), CreationCollisionOption.FailIfExists).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
					}
					catch (Exception fex)
					{
						this.AppService.LoggingService.Error(fex, "Temp download file already exists");
						tempFile = await this.AppService.LocalStorageService.CreateProtectedFileAsync(tempFolder, Path.GetFileName(tempName), CreationCollisionOption.OpenIfExists).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
					}

					var tempFileStream = await tempFile.OpenStreamForWriteAsync().ConfigureAwait(AppConfig.ContinueOnCapturedContext);
					// Writing starts at the resume offset. For example, 3,000,000 bytes already on
					// disk means new bytes go from offset 3,000,000, matching the range request's
					// Begin.
					tempFileStream.Seek(streamPosition, SeekOrigin.Begin);
					return tempFileStream;
				}

				var localFile = syncQueueItem.RemoteFile as LocalFile;

				var user = syncQueueItem.User as User;

				// For non-temp items streamPosition is not used to seek; it only decides whether
				// the reset below applies.
				var fileStream = await this.AppService.LocalStorageService.OpenOrCreateFileStreamForWriteAsync(localFile, user, overwriteExisting: true, useTemporarySandbox: useTemporarySandbox)
					.ConfigureAwait(AppConfig.ContinueOnCapturedContext);

				// A non-temp file that has partial content shorter than the remote size is deleted
				// and reopened when no resume position is given, so the file is written from the start.
				if (streamPosition == 0 && fileStream.CanSeek && fileStream.Position > 0 && syncQueueItem.RemoteFile.FileSizeBytes > fileStream.Position)
				{
					fileStream.Dispose();
					await this.AppService.LocalStorageService.DeleteFileAsync(localFile, user).ConfigureAwait(AppConfig.ContinueOnCapturedContext);
					fileStream = await this.AppService.LocalStorageService.OpenOrCreateFileStreamForWriteAsync(localFile, user, overwriteExisting: true, useTemporarySandbox: useTemporarySandbox)
						.ConfigureAwait(AppConfig.ContinueOnCapturedContext);
				}

				return fileStream;
			}
			catch (Exception exception)
			{
				this.AppService.LoggingService.Error(exception, "GetStreamForDownload failed");
				throw;
			}
		}


		#region Active Transfere Functions

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate while transfers are added
		/// and removed.
		/// </summary>
		public IReadOnlyCollection<Tuple<TransfererBase, SyncQueueItem>> GetActiveTransferObjects()
		{
			lock (this.transfererObjectLock)
			{
				return this.activeTransferObjects.Snapshot();
			}
		}

		private bool RemoveTransferer(TransfererBase transfer)
		{
			lock (this.transfererObjectLock)
			{
				// Removes only the first pair whose transfer object equals the argument; the
				// result is not used by the callers shown.
				return this.activeTransferObjects.RemoveFirst(i => i.Item1 == transfer);
			}
		}

		private void AddTransfer(TransfererBase transfer, SyncQueueItem syncQueueItem)
		{
			lock (this.transfererObjectLock)
			{
				this.activeTransferObjects.Add(new Tuple<TransfererBase, SyncQueueItem>(transfer, syncQueueItem));
			}
		}

		/// <summary>
		/// Pauses or resumes every registered transfer under the lock, updates its item's IsPaused,
		/// and sends a status message for each one.
		/// </summary>
		private void RefreshPausedStatus()
		{
			lock (this.transfererObjectLock)
			{
				foreach (Tuple<TransfererBase, SyncQueueItem> transferer in this.activeTransferObjects)
				{
					Constraint.NotNull(() => transferer.Item2);
					if (this.Pause)
					{
						transferer.Item1.Pause();
						transferer.Item2.IsPaused = true;
						this.AppService.MessageProxy.Send(new TransferStatusMessage(transferer.Item2));
					}
					else
					{
						transferer.Item1.Resume();
						transferer.Item2.IsPaused = false;
						this.AppService.MessageProxy.Send(new TransferStatusMessage(transferer.Item2));
					}
				}
			}
		}

		#endregion
	}
}
