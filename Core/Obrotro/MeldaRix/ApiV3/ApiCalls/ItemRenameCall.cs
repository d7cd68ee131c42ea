/*
 * Renames an item by sending an update that sets both its Name and its FileName to NewName. When
 * no StreamId is given and ItemId starts with "fi", Query first runs a separate request to read
 * that item's stream ID and stores it in StreamId. The update then targets StreamId when one is
 * known, otherwise ItemId. ExpectedEvent describes the RENAME notification the service is expected
 * to raise for ItemId, together with the call's start and end times.
 */
using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using SyncCommon.SyncEngine.ENS;
using EnsEventType = SyncCommon.SyncEngine.ENS.EnsEventType;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class ItemRenameCall : IApiCall<Item, ItemRenameResponse>, ITriggersEnsEvent
    {
        public string ItemId { get; set; }
        public string StreamId { get; set; }
        public string NewName { get; set; }
        public string ZKProxyUriBase { get; set; }

        public IQuery<Item> Query(IInternalMeldaRixClient api)
        {
            // ItemId must be non-null when StreamId is empty, since StartsWith is called on it.
            if (string.IsNullOrEmpty(StreamId) &&
                ItemId.StartsWith("fi", StringComparison.OrdinalIgnoreCase))
            {
                // Execute runs this lookup immediately, before the update query is even returned.
                var itemFromNodeId =
                    api.Items.Get(api.Items.GetUri(ItemId, ZKProxyUriBase))
                        .SelectItemInfo()
                        .Execute();
                // Assigning the property changes the call's own state, so later uses such as
                // ParametersToString see the resolved stream ID.
                StreamId = itemFromNodeId.StreamID;
            }

            var update = new Item
            {
                Name = NewName,
                FileName = NewName
            };
            var fieldId = string.IsNullOrEmpty(StreamId) ? ItemId : StreamId;
            return api.Items.Update(api.Items.GetUri(fieldId, ZKProxyUriBase), update);
        }

        public ItemRenameResponse Result(Item renamedItem)
        {
            // The reported name is the FileName the service returns, not the NewName that was
            // sent.
            return new ItemRenameResponse
            {
                NewName = renamedItem.FileName
            };
        }

        public bool ValidateParameters()
        {
            // Either identifier is enough, but the new name must always be valid.
            return (ParameterValidation.ValidateItemId(StreamId) || ParameterValidation.ValidateItemId(ItemId) ) &&
                   ParameterValidation.ValidateItemName(NewName);
        }

        public string ParametersToString()
        {
            // StreamId is logged here, so it may be empty if Query has not yet resolved it.
            return string.Format("ApiCall ItemRename: Id='{0}' Name='{1}'", StreamId, NewName);
        }

        public ExpectedEnsEvent ExpectedEvent(DateTimeOffset callExecutionStarted, DateTimeOffset callExecutionEnded)
        {
            return new ExpectedEnsEvent
            {
                ApiCallName = "ItemRenameCall",
                ItemId = ItemId,
                Action = EnsEventType.RENAME,
                ApiCallStarted = callExecutionStarted,
                ApiCallEnded = callExecutionEnded
            };
        }
    }

    public class ItemRenameResponse
    {
        public string NewName { get; internal set; }
    }
}
