using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Downloads a file to TempFilePath, in as many ranges at once as NumberOfThreads allows for
    /// its size.
    /// </summary>
    public class FileDownloadCall : ITransferApiCall<DownloadSpecification, FileInfo>
    {
        /// <summary>
        /// Smaller ranges are not worth a thread of their own.
        /// </summary>
        private const long MinimumRangeBytes = 1024 * 1024;

        public string FileId { get; set; }
        public long FileSizeBytes { get; set; }
        public string TempFilePath { get; set; }
        /// <summary>
        /// Receives bytes done and total bytes. It is called from the worker threads, possibly at
        /// the same time.
        /// </summary>
        public Action<long, long> StatusHandler { get; set; }
        public string ZKProxyUriBase { get; set; }
        public int NumberOfThreads { get; set; }
        public IEnumerable<Capability> ProviderCapabilities { get; set; }
        public CancellationToken CancellationToken { get; set; }

        public global::MeldaRix.Api.Client.Requests.IQuery<DownloadSpecification> Query(IInternalMeldaRixClient api)
        {
            var fileUri = api.Items.GetUri(FileId, ZKProxyUriBase);
            if (ProviderCapabilities != null)
            {
                api.SetCachedCapabilities(fileUri, ProviderCapabilities);
            }
            return api.Items.Download(fileUri).Expect<DownloadSpecification>();
        }

        public FileInfo Transfer(IInternalMeldaRixClient api, DownloadSpecification downloadSpec)
        {
            // The count is clamped between 1 and NumberOfThreads. For example, 10 MiB with 4
            // threads gives 4 ranges. 500 KB, or NumberOfThreads 0, gives 1 range.
            var ranges = (int)Math.Max(1, Math.Min(NumberOfThreads, FileSizeBytes / MinimumRangeBytes));
            // Rounding up makes the ranges cover the whole file and leaves the last one shorter.
            // For example, 10 bytes in 3 ranges gives 4, 4 and 2.
            var rangeSize = (FileSizeBytes + ranges - 1) / ranges;
            var done = new long[ranges];

            // The file is created at full size, replacing an existing one, so each range can write
            // at its own offset. FileShare.Write lets every range open it.
            using (var file = new FileStream(TempFilePath, FileMode.Create, FileAccess.Write, FileShare.Write))
            {
                file.SetLength(FileSizeBytes);
            }

            Parallel.For(0, ranges, new ParallelOptions { MaxDegreeOfParallelism = ranges }, range =>
            {
                var begin = range * rangeSize;
                // A single range asks for the whole file without a range request.
                var downloader = api.GetFileDownloader(downloadSpec, ranges == 1 ? null : new DownloaderConfig
                {
                    RangeRequest = new RangeRequest { Begin = begin, End = Math.Min(begin + rangeSize, FileSizeBytes) - 1 }
                });
                downloader.OnTransferProgress += (sender, args) =>
                {
                    // Each range has its own counter holding the bytes done within that range; the
                    // sum gives the total.
                    Interlocked.Exchange(ref done[range], args.Progress.BytesTransferred);
                    StatusHandler?.Invoke(done.Sum(), FileSizeBytes);
                };
                using (var part = new FileStream(TempFilePath, FileMode.Open, FileAccess.Write, FileShare.Write))
                {
                    part.Position = begin;
                    downloader.DownloadTo(part, null, CancellationToken);
                }
            });

            return new FileInfo(TempFilePath);
        }

        public bool ValidateParameters()
        {
            // A size of 0 is accepted and gives one range and an empty file.
            return ParameterValidation.ValidateFileId(FileId) && !string.IsNullOrEmpty(TempFilePath) && FileSizeBytes >= 0;
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FileDownload: FileId='{0}' Size={1} Threads={2} TempFilePath='{3}'", FileId, FileSizeBytes, NumberOfThreads, TempFilePath);
        }
    }
}
