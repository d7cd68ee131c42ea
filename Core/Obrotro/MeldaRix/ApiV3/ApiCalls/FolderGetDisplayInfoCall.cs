/*
 * Fetches a single item and reduces it to an ItemDisplayInfo holding its name, creator names, kind
 * and size.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class FolderGetDisplayInfoCall : IApiCall<Item, ItemDisplayInfo>
    {
        public string FolderId { get; set; }

        public IQuery<Item> Query(IInternalMeldaRixClient api)
        {
            return api.Items.Get(api.Items.GetAlias(FolderId)).SelectItemDisplayInfo();
        }

        public ItemDisplayInfo Result(Item result)
        {
            return new ItemDisplayInfo(result);
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateFolderId(FolderId);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FolderGetDisplayInfo: FolderId='{0}'", FolderId);
        }
    }

    /// <summary>
    /// Read-only summary of one item; it can only be built inside this assembly from an Item.
    /// </summary>
    public class ItemDisplayInfo
    {
        public string Id { get; internal set; }
        public string DisplayName { get; internal set; }
        public string CreatorFirstName { get; internal set; }
        public string CreatorLastName { get; internal set; }
        public string CreatorNameShort { get; internal set; }
        public SfItemType ItemType { get; internal set; }
        public long SizeInBytes { get; internal set; }
        public string FileName { get; internal set; }

        internal ItemDisplayInfo(Item item)
        {
            Id = item.Id;
            DisplayName = item.Name;
            CreatorFirstName = item.CreatorFirstName;
            CreatorLastName = item.CreatorLastName;
            CreatorNameShort = item.CreatorNameShort;

            // The kind comes from the runtime type of the item, checked in order; the first
            // matching type wins.
            if (item is File)
            {
                ItemType = SfItemType.File;
            }
            else if (item is Folder)
            {
                ItemType = SfItemType.Folder;
            }
            else if (item is Note)
            {
                ItemType = SfItemType.Note;
            }
            else if (item is Link)
            {
                ItemType = SfItemType.Link;
            }
            else
            {
                // Any item type not listed above is reported as Unknown rather than rejected.
                ItemType = SfItemType.Unknown;
            }

            // A missing size is reported as 0, so a 0 here does not tell an empty file from an
            // item with no size.
            SizeInBytes = item.FileSizeBytes ?? 0;
            FileName = item.FileName;
        }
    }
}
