/*
 * Uploads a local file into a share in two steps. Query asks the share service for an upload
 * specification for the file name and its current size. Transfer then streams the file through a
 * ScalingFileUploader that uses that specification, reports progress to StatusHandler, and
 * converts the first uploaded item into a FileUploadResult. Query has to run first, because
 * Transfer needs the specification it returns. ValidateParameters checks the share id, the name
 * and that the file exists, and ParametersToString formats the inputs for logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;

using Obrotro.MeldaRix.ApiV3;
using Obrotro.MeldaRix.Services;

using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;

namespace MeldaRix.ApiV3.ApiCalls.Anonymous
{
    public class UploadToShareCall : ITransferApiCall<UploadSpecification, FileUploadResult>
    {
        /// <summary>
        /// Looks up the public property named UploadSpecification on UploaderBase once, when the
        /// type initializes. Single throws unless exactly one property has that name, which would
        /// make the type unusable.
        /// </summary>
        private static readonly PropertyInfo UploadSpecProperty = typeof(UploaderBase).GetProperties().Single(p => p.Name == "UploadSpecification");

        public string ShareID { get; set; }

        public string FileName { get; set; }

        public string LocalFilePath { get; set; }

        public Action<long, long> StatusHandler { get; set; }

        public IQuery<UploadSpecification> Query(IInternalMeldaRixClient api)
        {
            var file = new FileInfo(LocalFilePath);
            // FileInfo.Length throws FileNotFoundException if the file is missing when Query runs.
            var fileSize = file.Length;

            // Turns the share id into the entity URI that the Shares API expects.
            var shareUri = api.Shares.GetEntityUriFromId(ShareID);
            // The file name, threaded method and Raw flag are repeated in Transfer's request so
            // that both steps describe the same upload.
            return api.Shares.Upload2(shareUri, new UploadRequestParams()
            {
                FileName = FileName,
                FileSize = fileSize,
                Method = UploadMethod.Threaded,
                Raw = true
            });
        }


        public FileUploadResult Transfer(IInternalMeldaRixClient api, UploadSpecification uploadSpec)
        {
            var file = new FileInfo(LocalFilePath);
            // The size is read from disk again here rather than carried over from Query.
            var fileSize = file.Length;

            // The stream stays open until Upload returns, because the uploader reads from it.
            using (var fileStream = file.OpenRead())
            {
                // The cast throws InvalidCastException if api is some other implementation of the
                // interface.
                var uploader = new ScalingFileUploader((MeldaRixClient)api, new UploadSpecificationRequest()
                {
                    FileName = FileName,
                    FileSize = fileSize,
                    Method = UploadMethod.Threaded,
                    Raw = true
                }, fileStream);

                if(StatusHandler != null)
                {
                    uploader.OnTransferProgress += (sender, e) =>
                    {
                       // Forwards bytes sent and total bytes, for example (1048576, 4194304) when
                       // a quarter of a 4 MiB file is done.
                       StatusHandler(e.Progress.BytesTransferred, e.Progress.TotalBytes);
                    };
                }

                // currently you cannot supply the upload spec to the uploader through the
                // constructor so we need to do this
                UploadSpecProperty.SetValue(uploader, uploadSpec);

               // Passing CancellationToken.None means nothing here can cancel the upload. First
               // throws if Upload returns no items, and any items after the first are ignored.
               var uplodedFile = uploader.Upload(cancellationToken: CancellationToken.None).First();

               return new FileUploadResult
               {
                   DisplayName = uplodedFile.DisplayName,
                   FileName = uplodedFile.Filename,
                   Id = uplodedFile.Id,
                   Hash = uplodedFile.Hash,
                   ParentId = uplodedFile.ParentId,
                   Size = uplodedFile.Size,
                   UploadId = uplodedFile.UploadId
               };
            }
        }


        public bool ValidateParameters()
        {
            // The checks short-circuit, so the file is only checked when the share id and name
            // pass. new FileInfo throws ArgumentNullException if LocalFilePath is null.
            return ParameterValidation.ValidateShareId(this.ShareID) &&
                   !string.IsNullOrEmpty(this.FileName) &&
                   new FileInfo(LocalFilePath).Exists;
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall UploadToShare: Name='{0}' ShareId='{1}' LocalPath='{2}'", FileName, ShareID, LocalFilePath);
        }
    }
}
