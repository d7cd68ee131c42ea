// Stand-in for the maker's cloud SDK: file transfers. Content moves between the caller's streams
// and the local cloud store; progress is reported as the SDK reports it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.LocalCloud;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Transfers
{
    public class TransferProgress
    {
        public long BytesTransferred { get; set; }
        public long TotalBytes { get; set; }
        public bool Complete { get; set; }
    }

    public class TransferEventArgs : EventArgs
    {
        public TransferProgress Progress { get; set; }
    }

    public class RangeRequest
    {
        public long Begin { get; set; }
        public long? End { get; set; }
    }

    public class DownloaderConfig
    {
        public RangeRequest RangeRequest { get; set; }
    }

    public class FileUploaderConfig
    {
        public int NumberOfThreads { get; set; } = 1;
        public int PartSize { get; set; } = 4 * 1024 * 1024;
    }

    public class UploadSpecificationRequest
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public UploadMethod? Method { get; set; }
        public bool Raw { get; set; }
    }

    public class UploadedFile
    {
        public string DisplayName { get; set; }
        public string Filename { get; set; }
        public string Id { get; set; }
        public string Hash { get; set; }
        public string ParentId { get; set; }
        public long Size { get; set; }
        public string UploadId { get; set; }
    }
}

namespace MeldaRix.Api.Client.Transfers.Downloaders
{
    /// <summary>
    /// Copies the content that a download specification names (a file, a range of it, or a zip of
    /// several files) into a stream.
    /// </summary>
    public class FileDownloader
    {
        private readonly MeldaRixClient _client;
        private readonly DownloadSpecification _specification;
        private readonly DownloaderConfig _config;

        internal FileDownloader(MeldaRixClient client, DownloadSpecification specification, DownloaderConfig config)
        {
            _client = client;
            _specification = specification;
            _config = config ?? new DownloaderConfig();
        }

        public event EventHandler<TransferEventArgs> OnTransferProgress;

        public void DownloadTo(Stream target, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = new Request(_client, new Query(_client, _specification.DownloadUrl, null));
            using (var content = request.Store.OpenContent(request, _specification.DownloadUrl))
            {
                var range = _config.RangeRequest;
                var begin = range?.Begin ?? 0;
                var end = Math.Min(range?.End ?? content.Length - 1, content.Length - 1);
                var total = Math.Max(end - begin + 1, 0);
                content.Position = begin;
                var buffer = new byte[81920];
                long done = 0;
                while (done < total)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var read = content.Read(buffer, 0, (int)Math.Min(buffer.Length, total - done));
                    target.Write(buffer, 0, read);
                    done += read;
                    OnTransferProgress?.Invoke(this, new TransferEventArgs { Progress = new TransferProgress { BytesTransferred = done, TotalBytes = total, Complete = done == total } });
                }
            }
        }
    }
}

namespace MeldaRix.Api.Client.Transfers.Uploaders
{
    public abstract class UploaderBase
    {
        public UploadSpecification UploadSpecification { get; set; }

        public event EventHandler<TransferEventArgs> OnTransferProgress;

        protected void ReportProgress(long transferred, long total)
        {
            OnTransferProgress?.Invoke(this, new TransferEventArgs { Progress = new TransferProgress { BytesTransferred = transferred, TotalBytes = total, Complete = transferred == total } });
        }
    }

    /// <summary>
    /// Uploads a stream to the place that UploadSpecification names: in one part for the
    /// single-chunk method, else in parts sent by several threads.
    /// </summary>
    public class ScalingFileUploader : UploaderBase
    {
        private readonly MeldaRixClient _client;
        private readonly UploadSpecificationRequest _request;
        private readonly Stream _stream;
        private readonly FileUploaderConfig _config;

        public ScalingFileUploader(MeldaRixClient client, UploadSpecificationRequest request, Stream stream, FileUploaderConfig config = null)
        {
            _client = client;
            _request = request;
            _stream = stream;
            _config = config ?? new FileUploaderConfig();
        }

        public IList<UploadedFile> Upload(Dictionary<string, string> headers = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = new Request(_client, new Query(_client, UploadSpecification.ChunkUri, null));
            var total = _stream.Length;
            var partSize = _request.Method == UploadMethod.SingleChunk ? Math.Max(total, 1) : Math.Max(_config.PartSize, 1);
            var parts = (int)((total + partSize - 1) / partSize);
            long sent = 0;
            var streamLock = new object();
            try
            {
                Parallel.For(0, parts, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(_config.NumberOfThreads, 1), CancellationToken = cancellationToken }, part =>
                {
                    var offset = part * partSize;
                    var bytes = new byte[Math.Min(partSize, total - offset)];
                    lock (streamLock)
                    {
                        _stream.Position = offset;
                        for (var read = 0; read < bytes.Length; )
                        {
                            read += _stream.Read(bytes, read, bytes.Length - read);
                        }
                    }

                    request.Store.WriteUploadPart(UploadSpecification, offset, bytes);
                    ReportProgress(Interlocked.Add(ref sent, bytes.Length), total);
                });
            }
            catch (OperationCanceledException e)
            {
                request.Store.AbandonUpload(UploadSpecification);
                throw new UploadException("The upload was cancelled", UploadStatusCode.Cancelled, e);
            }

            return new List<UploadedFile> { request.Store.FinishUpload(request, UploadSpecification, total) };
        }
    }
}
