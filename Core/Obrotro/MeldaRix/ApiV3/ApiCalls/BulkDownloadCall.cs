/*
 * Downloads several files of one folder as a single archive written to a local path. MeldaRixApi
 * runs Query first, executes the query to get a DownloadSpecification, then passes that to
 * Transfer. Transfer streams the content to DownloadToPath and reports progress through
 * StatusHandler. EscapedUri keeps the download URL's original text when the URL is turned back
 * into a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static Obrotro.MeldaRix.Services.APIWrapper;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Extensions.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers.Downloaders;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class BulkDownloadCall : ITransferApiCall<DownloadSpecification, BulkDownloadResponse>
    {
        public string ParentFolderId { get; set; }
        public List<string> FileIds { get; set; }
        public string DownloadToPath { get; set; }
        public StatusHandler StatusHandler { get; set; }
        public IEnumerable<Capability> ProviderCapabilities { get; set; }
        public string ZKProxyUriBase { get; set; }
        /// <summary>
        /// Not measured here; progress reports pass it through as the total exactly as the caller
        /// set it.
        /// </summary>
        public long TotalSize { get; set; }
        public CancellationToken CancellationToken { get; set; }

        public global::MeldaRix.Api.Client.Requests.IQuery<DownloadSpecification> Query(IInternalMeldaRixClient api)
        {
            var parentUri = api.Items.GetUri(ParentFolderId, ZKProxyUriBase);
            // Seeds the client's capability cache for the parent folder's URI before the bulk
            // query is built; when null, the cache is left alone.
            if (ProviderCapabilities != null)
            {
                api.SetCachedCapabilities(parentUri, ProviderCapabilities);
            }
            return api.Items.BulkDownload(parentUri, FileIds).Expect<DownloadSpecification>();
        }

        public BulkDownloadResponse Transfer(IInternalMeldaRixClient api, DownloadSpecification downloadSpec)
        {
            // Rewraps the URL from its original string, so ToString yields the text as received
            // rather than a normalized form.
            downloadSpec.DownloadUrl = new EscapedUri(downloadSpec.DownloadUrl.OriginalString);

            var fileDownloader = api.GetFileDownloader(downloadSpec);
            fileDownloader.OnTransferProgress += (sender, args) =>
            {
                // Reports cumulative bytes against the caller-supplied total, for example 5,000 of
                // 20,000.
                StatusHandler(args.Progress.BytesTransferred, TotalSize);
            };

            var sfZipInfo = new FileInfo(DownloadToPath);
            // FileMode.Create truncates any existing file. The stream is closed before the
            // FileInfo is refreshed.
            using (var dstStrm = sfZipInfo.Open(FileMode.Create, FileAccess.ReadWrite))
            {
                fileDownloader.DownloadTo(dstStrm, null, CancellationToken);
            }

            // FileInfo caches file state, so it is refreshed to report the written length and
            // existence to the caller.
            sfZipInfo.Refresh();

            return new BulkDownloadResponse
            {
                DownloadedZip = sfZipInfo
            };
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall BulkDownload: ParentFolderId='{0}' Files={1}  DownloadToPath='{2}'", ParentFolderId, FileIds.Count, DownloadToPath);
        }

        public bool ValidateParameters()
        {
            // Needs a valid folder id, at least one file id with every id valid, and a non-empty
            // target path. An empty FileIds list fails here, and ExecuteCall turns that into a
            // BadParameters error.
            return ParameterValidation.ValidateFolderId(ParentFolderId)
                && FileIds.Count > 0 && FileIds.All(ParameterValidation.ValidateFileId)
                && !string.IsNullOrEmpty(DownloadToPath);
        }

    }

    public class BulkDownloadResponse
    {
        public FileInfo DownloadedZip { get; set; }
    }

    // used to get around uri normalization
    class EscapedUri : Uri
    {
        public EscapedUri(string escaped) : base(escaped)
        {
        }

        public override string ToString()
        {
            return this.OriginalString;
        }
    }
}
