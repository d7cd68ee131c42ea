/*
 * Groups eligible transfers into batches. TransferBatchEnumerator reads them in order and starts a
 * batch from each transfer's ToBatch. It then offers each following transfer to that batch's
 * TryAdd until one is refused, and the refused transfer opens the next batch. DownloadBatch merges
 * downloads that share a parent folder, within size and count limits, and turns into one
 * BatchDownload. DownloadSingleBatch and UploadBatch always hold a single transfer.
 */
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections
{
  internal class DownloadBatch : ITransferBatch, IEnumerable<SingleFileTransfer>
  {
    long batchSize = 0;
    /// <summary>
    /// Both limits are read from the application options each time a batch is constructed.
    /// </summary>
    private readonly long maxBatchSize = SyncCommon.Settings.AppSettings.Options.BulkDownloadMaxBatchSize;
    private readonly int maxFilesPerBatch = SyncCommon.Settings.AppSettings.Options.BulkDownloadMaxBatchCount;

    public List<FileDownload> Downloads { get; private set; }

    public int Count
    {
      get
      {
        return Downloads.Count;
      }
    }

    public string MeldaRixParentFolderId { get; set; }

    public string LocalParentFolderPath { get; set; }

    public DownloadBatch(FileDownload download)
    {
      MeldaRixParentFolderId = download.RemoteSourceFile.ParentID;
      LocalParentFolderPath = System.IO.Path.GetDirectoryName(download.LocalTargetFilePath);
      Downloads = new List<FileDownload>() { download };
      batchSize = download.Size;
    }

    // Do not batch any transfer that has failed twice or more
    // Only batch files that are in the same parent folder
    // Only batch files that have ascii characters
    public bool TryAdd(SingleFileTransfer transfer)
    {
      if (!(transfer is FileDownload)) return false;
      // A transfer retried 3 or more times is refused here, so the batch enumerator starts a fresh
      // batch with it.
      if (transfer.RetryCount > 2) return false;
      var download = (transfer as FileDownload);
      if (!GarsaVan.Utils.SFSUtils.MeldaRixIdsEqual(MeldaRixParentFolderId, download.RemoteSourceFile.ParentID)) return false;
      if (!GarsaVan.Utils.SFSUtils.LocalPathsEqual(LocalParentFolderPath, System.IO.Path.GetDirectoryName(download.LocalTargetFilePath))) return false;
      if (!GarsaVan.Utils.SFSUtils.IsAscii(download.FileName)) return false;
      // The limit covers every file in the batch, the first included; e.g. with a 10 MB limit,
      // 9 MB already in the batch and 2 MB offered, this is rejected.
      if (batchSize + transfer.Size > maxBatchSize) return false;
      // E.g. with a count limit of 50 and 50 files already held, 51 exceeds the limit and the file
      // is refused.
      if ((Count + 1) > maxFilesPerBatch) return false;

      Add(download);
      return true;
    }

    private void Add(FileDownload download)
    {
      batchSize += download.Size;
      Downloads.Add(download);
    }

    public Transfer ToTransfer()
    {
      // A batch of one returns the download itself rather than wrapping it in a BatchDownload.
      if (Downloads.Count == 1)
        return Downloads[0];

      var batch = new BatchDownload()
      {
        LocalParentFolderPath = LocalParentFolderPath,
        MeldaRixParentFolderId = MeldaRixParentFolderId,
        Size = batchSize,
        Downloads = Downloads,
        Zone = Downloads[0].Zone,
        Queue = Downloads[0].Queue,
        CancellationTokenSource = new System.Threading.CancellationTokenSource()
      };

      // Set after construction because DefaultOptimisticConfig is an instance call on the finished
      // batch.
      batch.TransferConfig = batch.DefaultOptimisticConfig();
      return batch;
    }


    public IEnumerator<SingleFileTransfer> GetEnumerator()
    {
      return Downloads.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable<SingleFileTransfer>)this).GetEnumerator();
    }
  }

  /// <summary>
  /// Holds exactly one download and refuses every other transfer, so it always yields a single
  /// transfer.
  /// </summary>
  internal class DownloadSingleBatch : ITransferBatch, IEnumerable<SingleFileTransfer>
  {
    private FileDownload download;

    public DownloadSingleBatch(FileDownload download)
    {
      this.download = download;
    }

    public int Count
    {
      get
      {
        return 1;
      }
    }

    public IEnumerator<SingleFileTransfer> GetEnumerator()
    {
      return Enumerable.Repeat(download, 1).GetEnumerator();
    }

    public Transfer ToTransfer()
    {
      return download;
    }

    public bool TryAdd(SingleFileTransfer transfer)
    {
      return false;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable<SingleFileTransfer>)this).GetEnumerator();
    }
  }

  internal class TransferBatcher : IEnumerable<ITransferBatch>
  {
    /// <summary>
    /// One enumerator is created in the constructor and returned by every GetEnumerator call, so
    /// the batcher supports one pass.
    /// </summary>
    IEnumerator<ITransferBatch> enumerator;

    public TransferBatcher(IEnumerable<SingleFileTransfer> eligible)
    {
      enumerator = new TransferBatchEnumerator(eligible.GetEnumerator());
    }

    public IEnumerator<ITransferBatch> GetEnumerator()
    {
      return enumerator;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }

  /// <summary>
  /// Wraps the eligible enumerator with one batch of lookahead: a transfer refused by the current
  /// batch becomes nextBatch and begins the following batch.
  /// </summary>
  internal class TransferBatchEnumerator : IEnumerator<ITransferBatch>, System.IDisposable
  {
    IEnumerator<SingleFileTransfer> eligible;
    ITransferBatch currentBatch;
    ITransferBatch nextBatch;

    public TransferBatchEnumerator(IEnumerator<SingleFileTransfer> eligible)
    {
      this.eligible = eligible;
    }

    public ITransferBatch Current
    {
      get
      {
        return currentBatch;
      }
    }

    object IEnumerator.Current
    {
      get
      {
        return Current;
      }
    }

    public bool MoveNext()
    {
      // Example: eligible A, B, C, where C is refused. The first call yields [A, B] and holds C's
      // batch; the second call starts from C and continues reading.
      currentBatch = nextBatch;
      nextBatch = null;
      while (eligible.MoveNext())
      {
        var transfer = eligible.Current;
        if (currentBatch == null)
        {
          currentBatch = transfer.ToBatch();
        }
        else if (!currentBatch.TryAdd(transfer))
        {
          nextBatch = transfer.ToBatch();
          break;
        }
      }

      // False when no batch was started, that is, when the source is exhausted and nothing was
      // held over.
      return (currentBatch?.Count ?? 0) > 0;
    }

    public void Dispose()
    {
      // Forwarding disposal lets the eligible enumerator run its own end-of-walk cleanup.
      eligible.Dispose();
    }

    public void Reset()
    {
      throw new System.NotSupportedException();
    }
  }

  /// <summary>
  /// Wraps a single upload; uploads are never merged with other transfers.
  /// </summary>
  internal class UploadBatch : ITransferBatch, IEnumerable<SingleFileTransfer>
  {
    private List<FileUpload> uploads;

    public UploadBatch(FileUpload upload)
    {
      uploads = new List<FileUpload>() { upload };
    }

    public int Count
    {
      get
      {
        return 1;
      }
    }

    public IEnumerator<SingleFileTransfer> GetEnumerator()
    {
      return uploads.GetEnumerator();
    }

    public Transfer ToTransfer()
    {
      return uploads.Single();
    }

    public bool TryAdd(SingleFileTransfer transfer)
    {
      return false;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
