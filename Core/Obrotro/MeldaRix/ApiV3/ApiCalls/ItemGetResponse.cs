/*
 * Converts a client Item into the sync library's DirectoryEntry4 shape. The constructor branches
 * on the item's runtime subtype (File, Folder, Note or Link) to set Type and the fields only that
 * subtype has, such as lock details and permissions. It then copies the fields every item shares.
 */
using System;
using Obrotro.MeldaRix.Services;
using MeldaRix.Api.Client.Models;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Be able to translate an Item from MeldaRixC# model to Sync model.
    /// </summary>
    public class ItemGetResponse : DirectoryEntry4
    {
        // ReSharper disable once EmptyConstructor
        internal ItemGetResponse() { }

        internal ItemGetResponse(Item item)
        {
            // A null item returns before any property is set, so every inherited property keeps
            // its DirectoryEntry4 default.
            if (item == null)
            {
                return;
            }
            if (item is File)
            {
                Type = "File";
                var fileLockInfo = ((item as File).FileLockInfo);
                // Every File gets a FileLockDetails object, even when unlocked, so its fields can
                // be read without a null check.
                FileLockDetails = new FileLockDetails();
                if (fileLockInfo != null)
                {
                    // A missing or zero ExpirationTimeInMinutes gives TimeSpan.Zero and so a null
                    // expiry. Otherwise the expiry is counted from the clock at conversion time:
                    // 30 minutes read at 10:00 UTC becomes 10:30 UTC.
                    var lockDuration = TimeSpan.FromMinutes(fileLockInfo.ExpirationTimeInMinutes ?? 0);
                    FileLockDetails.ExpirationUtcDateTime = lockDuration == TimeSpan.Zero ? (DateTime?)null : DateTime.UtcNow.Add(lockDuration);
                    FileLockDetails.FileLockId = fileLockInfo.LockId;
                }
                else
                {
                    // An unlocked file gets an empty lock id rather than null.
                    FileLockDetails.ExpirationUtcDateTime = null;
                    FileLockDetails.FileLockId = String.Empty;
                }

                User fileLocker = ((item as File).LockedBy);
                if (fileLocker != null)
                {
                    FileLockDetails.FileLockOwnerID = fileLocker.Id;
                    FileLockDetails.FileLockOwnerFullName = fileLocker.FullName;
                }
                else
                {
                    // With no locker, both owner fields are empty strings.
                    FileLockDetails.FileLockOwnerID = String.Empty;
                    FileLockDetails.FileLockOwnerFullName = String.Empty;
                }

                var info = ((item as File).Info);
                // Without Info, CanDownload and CanDeleteCurrentItemRemotely keep their defaults.
                if (info != null)
                {
                    CanDownload = info.CanDownload;
                    CanDeleteCurrentItemRemotely = info.CanDeleteCurrentItem;
                }
            }
            else if (item is Folder)
            {
                Type = "Folder";
                var info = ((item as Folder).Info);
                if (info != null)
                {
                    CanDownload = info.CanDownload;
                    CanDeleteCurrentItemRemotely = info.CanDeleteCurrentItem;
                    // Only folders also carry CanUpload and CanView.
                    CanUpload = info.CanUpload;
                    CanView = info.CanView;
                }
            }
            else if (item is Note)
            {

                Type = "Note";
            }
            else if (item is Link)
            {
                Type = "Link";
            }
            else
            {
                // Any other subtype gets an empty Type.
                Type = "";
            }

            ID = item.Id;
            StreamId = item.StreamID;
            // An item with no parent gets an empty ParentID.
            ParentID = item.Parent != null ? item.Parent.Id : "";
            FileName = item.FileName;
            Name = item.Name;
            CreatorID = item.Creator?.Id ?? "";
            CreatorFirstName = item.CreatorFirstName;
            CreatorLastName = item.CreatorLastName;
            // A null size is stored as 0.
            SizeBytes = item.FileSizeBytes ?? 0;
            UploadedDateUtcTicks = item.CreationDate.ToUtcTicks();
            // Only files carry a hash; other items get an empty string.
            Hash = item is File ? (item as File).Hash : "";
            // A folder uses its reported FileCount, or 0 when that is null. A file, note or link
            // counts as 1.
            FileCount = item is Folder ? ((item as Folder).FileCount ?? 0) : 1;
            ProgenyEditDateUtcTicks = item.ProgenyEditDate.ToUtcTicks();
            ClientCreatedDateUtcTicks = item.ClientCreatedDate.ToUtcTicks();
            ClientModifiedDateUtcTicks = item.ClientModifiedDate.ToUtcTicks();
        }
    }
}
