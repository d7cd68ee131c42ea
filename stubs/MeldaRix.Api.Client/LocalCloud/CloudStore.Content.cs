// Part of the cloud SDK stand-in: the local cloud store's folder changes and file content.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Web;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;

namespace MeldaRix.Api.Client.LocalCloud
{
    public partial class CloudStore
    {
        private string UploadsFolder => Path.Combine(Folder, "uploads");

        internal Folder CreateFolder(Request request, string parentId, string name)
        {
            return Write(request, index =>
            {
                var parent = FindItem(index, parentId);
                var folder = Children(index, parent.Id).FirstOrDefault(i => i.IsFolder && string.Equals(i.FileName, name, StringComparison.OrdinalIgnoreCase));
                if (folder == null)
                {
                    var now = DateTime.UtcNow;
                    folder = new ItemRecord { Id = NewId("fo"), IsFolder = true, ParentId = parent.Id, Name = name, FileName = name, CreationDate = now, OwnerId = UserIdOf(index, request) };
                    index.Items.Add(folder);
                    Changed(index, request, "ItemCreated", folder, parent.Id);
                }

                return (Folder)ToModel(index, folder);
            });
        }

        internal void DeleteItem(Request request, string id)
        {
            Write(request, index =>
            {
                var item = FindItem(index, id);
                var doomed = new List<ItemRecord>(Versions(index, item));
                for (var i = 0; i < doomed.Count; i++)
                {
                    doomed.AddRange(index.Items.Where(child => child.ParentId == doomed[i].Id && !child.IsDeleted));
                }

                doomed.ForEach(i => i.IsDeleted = true);
                Changed(index, request, "ItemDeleted", item, item.ParentId);
                return true;
            });
        }

        /// <summary>
        /// Moves the item (every version of a file) under another folder.
        /// </summary>
        private static void Move(CloudIndex index, Request request, ItemRecord item, string newParentId)
        {
            var parent = FindItem(index, newParentId);
            for (var folder = parent; folder != null; folder = index.Items.FirstOrDefault(i => i.Id == folder.ParentId))
            {
                if (folder.Id == item.Id)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "A folder cannot move into itself");
                }
            }

            var oldParentId = item.ParentId;
            foreach (var version in Versions(index, item))
            {
                version.ParentId = parent.Id;
            }

            Changed(index, request, "ItemMoved", item, oldParentId);
            Changed(index, request, "ItemMoved", item, parent.Id);
        }

        internal DownloadSpecification DownloadSpecification(Request request, Uri contentUrl)
        {
            return Read(request, index =>
            {
                FindItem(index, request.AddressId);
                return new DownloadSpecification { DownloadUrl = contentUrl };
            });
        }

        /// <summary>
        /// The content a download address names: ".../Items(id)/Download" is the file,
        /// ".../Items(parent)/BulkDownload?ids=a,b" a zip of those files of the parent.
        /// </summary>
        internal Stream OpenContent(Request request, Uri contentUrl)
        {
            var path = contentUrl.AbsolutePath;
            return Read(request, index =>
            {
                var item = FindItem(index, request.AddressId);
                if (path.EndsWith("/Download", StringComparison.Ordinal) && !item.IsFolder)
                {
                    return (Stream)new FileStream(ContentFile(item.Id), FileMode.Open, FileAccess.Read, FileShare.Read);
                }

                if (!path.EndsWith("/BulkDownload", StringComparison.Ordinal) || !item.IsFolder)
                {
                    throw NotFound(path);
                }

                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (var id in (HttpUtility.ParseQueryString(contentUrl.Query)["ids"] ?? string.Empty).Split(','))
                    {
                        var file = FindItem(index, id);
                        if (file.IsFolder || file.ParentId != item.Id)
                        {
                            throw NotFound("File " + id + " in " + item.Id);
                        }

                        using (var entry = archive.CreateEntry(file.FileName).Open())
                        using (var content = System.IO.File.OpenRead(ContentFile(file.Id)))
                        {
                            content.CopyTo(entry);
                        }
                    }
                }

                zip.Position = 0;
                return zip;
            });
        }

        internal UploadSpecification BeginUpload(Request request, string parentId, UploadRequestParams parameters)
        {
            return Read(request, index =>
            {
                var parent = FindItem(index, parentId);
                if (!parent.IsFolder)
                {
                    throw NotFound("Folder " + parentId);
                }

                var query = HttpUtility.ParseQueryString(string.Empty);
                query["upload"] = NewId("up");
                query["name"] = parameters.FileName;
                query["created"] = parameters.ClientCreatedDate?.ToUniversalTime().ToString("o");
                query["modified"] = parameters.ClientModifiedDate?.ToUniversalTime().ToString("o");
                // The parts carry no headers: the upload's device is the one that began it.
                query["device"] = request.DeviceId;
                return new UploadSpecification { ChunkUri = new Uri(request.Address.AbsoluteUri + "/Upload2?" + query) };
            });
        }

        internal void WriteUploadPart(UploadSpecification specification, long offset, byte[] bytes)
        {
            Directory.CreateDirectory(UploadsFolder);
            using (var part = new FileStream(UploadFile(specification), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                part.Position = offset;
                part.Write(bytes, 0, bytes.Length);
            }
        }

        internal void AbandonUpload(UploadSpecification specification)
        {
            System.IO.File.Delete(UploadFile(specification));
        }

        /// <summary>
        /// Makes the uploaded content the newest version of the parent's file of that name (same
        /// stream id), or a new file.
        /// </summary>
        internal UploadedFile FinishUpload(Request request, UploadSpecification specification, long size)
        {
            var query = HttpUtility.ParseQueryString(specification.ChunkUri.Query);
            var name = query["name"];
            if (request.DeviceId == null && query["device"] != null)
            {
                request.Headers[Request.DeviceIdHeader] = query["device"];
            }

            var upload = UploadFile(specification);
            Directory.CreateDirectory(UploadsFolder);
            using (var content = new FileStream(upload, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                content.SetLength(size);
            }

            string hash;
            using (var content = System.IO.File.OpenRead(upload))
            {
                hash = HashOf(content);
            }

            return Write(request, index =>
            {
                var parent = FindItem(index, request.AddressId);
                var previous = Children(index, parent.Id).FirstOrDefault(i => !i.IsFolder && string.Equals(i.FileName, name, StringComparison.OrdinalIgnoreCase));
                var now = DateTime.UtcNow;
                var file = new ItemRecord
                {
                    Id = NewId("fi"),
                    ParentId = parent.Id,
                    Name = name,
                    FileName = name,
                    StreamId = previous?.StreamId ?? NewId("st"),
                    Size = size,
                    Hash = hash,
                    CreationDate = now,
                    ClientCreatedDate = ParseDate(query["created"]) ?? previous?.ClientCreatedDate,
                    ClientModifiedDate = ParseDate(query["modified"]),
                    OwnerId = UserIdOf(index, request)
                };
                if (previous != null)
                {
                    previous.IsCurrent = false;
                }

                System.IO.File.Move(upload, ContentFile(file.Id));
                index.Items.Add(file);
                Changed(index, request, "ItemCreated", file, parent.Id);
                return new UploadedFile { Id = file.Id, DisplayName = name, Filename = name, Hash = hash, ParentId = parent.Id, Size = size, UploadId = query["upload"] };
            });
        }

        private static DateTime? ParseDate(string text)
        {
            return string.IsNullOrEmpty(text) ? (DateTime?)null : DateTime.Parse(text, null, System.Globalization.DateTimeStyles.RoundtripKind);
        }

        private string ContentFile(string itemId)
        {
            return Path.Combine(FilesFolder, itemId);
        }

        private string UploadFile(UploadSpecification specification)
        {
            return Path.Combine(UploadsFolder, HttpUtility.ParseQueryString(specification.ChunkUri.Query)["upload"]);
        }
    }
}
