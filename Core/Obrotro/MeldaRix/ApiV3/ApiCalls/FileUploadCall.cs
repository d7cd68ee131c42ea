using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obrotro.MeldaRix.Services;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Uploads a local file into a folder, as a new version when the folder already holds a file
    /// of that name: in one part (SingleChunk) or in parts sent by several threads (Streams).
    /// </summary>
    public class FileUploadCall : ITransferApiCall<UploadSpecification, FileUploadResult>
    {
        public string LocalFilePath { get; set; }
        public string FileName { get; set; }
        public string ParentFolderId { get; set; }
        public Action<long, long> StatusHandler { get; set; }
        public string ZKProxyUriBase { get; set; }
        public IEnumerable<Capability> ProviderCapabilities { get; set; }
        public UploadMethod Method { get; set; }
        public UploadConfig UploadConfig { get; set; }
        public CancellationToken CancellationToken { get; set; }

        public IQuery<UploadSpecification> Query(IInternalMeldaRixClient api)
        {
            var parentUri = api.Items.GetUri(ParentFolderId, ZKProxyUriBase);
            if (ProviderCapabilities != null)
            {
                api.SetCachedCapabilities(parentUri, ProviderCapabilities);
            }

            // The size and dates are read when the specification is requested.
            var file = new FileInfo(LocalFilePath);
            return api.Items.Upload2(parentUri, new UploadRequestParams
            {
                FileName = FileName,
                FileSize = file.Length,
                Method = Method,
                Raw = true,
                ClientCreatedDate = file.CreationTimeUtc,
                ClientModifiedDate = file.LastWriteTimeUtc
            });
        }

        public FileUploadResult Transfer(IInternalMeldaRixClient api, UploadSpecification uploadSpec)
        {
            // When UploadConfig or its threaded parameters are null, the uploader's default config
            // is used.
            var threaded = UploadConfig?.ThreadedUploadParams;
            // ReadWrite sharing lets other processes keep the file open for writing while it is
            // read.
            using (var fileStream = new FileStream(LocalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var config = new FileUploaderConfig();
                // SingleChunk ignores the thread settings.
                if (Method != UploadMethod.SingleChunk && threaded != null)
                {
                    // At least one thread; for example, 0 becomes 1.
                    config.NumberOfThreads = Math.Max(threaded.NumberOfThreads, 1);
                    // A chunk size of 0 or less keeps the default part size.
                    config.PartSize = threaded.InitialChunkSize > 0 ? threaded.InitialChunkSize : config.PartSize;
                }

                // api must be a MeldaRixClient, or the cast throws InvalidCastException.
                var uploader = new ScalingFileUploader((MeldaRixClient)api, new UploadSpecificationRequest
                {
                    FileName = FileName,
                    FileSize = fileStream.Length,
                    Method = Method,
                    Raw = true
                }, fileStream, config) { UploadSpecification = uploadSpec };

                if (StatusHandler != null)
                {
                    // Progress comes from the uploader, possibly on its worker threads.
                    uploader.OnTransferProgress += (sender, e) => StatusHandler(e.Progress.BytesTransferred, e.Progress.TotalBytes);
                }

                // Only the first uploaded file is used. First throws when the upload returns none.
                var uploadedFile = uploader.Upload(cancellationToken: CancellationToken).First();
                return new FileUploadResult
                {
                    DisplayName = uploadedFile.DisplayName,
                    FileName = uploadedFile.Filename,
                    Id = uploadedFile.Id,
                    Hash = uploadedFile.Hash,
                    ParentId = uploadedFile.ParentId,
                    Size = uploadedFile.Size,
                    UploadId = uploadedFile.UploadId
                };
            }
        }

        public bool ValidateParameters()
        {
            // The local file is checked only here; it may be gone by the time of Query or
            // Transfer.
            return ParameterValidation.ValidateFolderId(ParentFolderId)
                && ParameterValidation.ValidateFileName(FileName)
                && System.IO.File.Exists(LocalFilePath);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FileUpload: Name='{0}' ParentFolderId='{1}' LocalPath='{2}' Method={3}", FileName, ParentFolderId, LocalFilePath, Method);
        }
    }
}
