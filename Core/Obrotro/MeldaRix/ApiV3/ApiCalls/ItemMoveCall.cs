using Obrotro.MeldaRix.Services;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Moves an item under another folder, keeping its name.
    /// </summary>
    public class ItemMoveCall : IApiCall<Item, DirectoryEntry4>
    {
        public string Id { get; set; }
        public string NewParentId { get; set; }

        public IQuery<Item> Query(IInternalMeldaRixClient api)
        {
            // The update carries nothing but the new parent, so the other fields stay. The item is
            // addressed by GetAlias, without a ZKProxyUriBase.
            return api.Items.Update(api.Items.GetAlias(Id), new Item { Parent = new Folder { Id = NewParentId } });
        }

        public DirectoryEntry4 Result(Item result)
        {
            // The updated item is returned as an ItemGetResponse.
            return new ItemGetResponse(result);
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateItemId(Id) && ParameterValidation.ValidateFolderId(NewParentId);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall ItemMove: Id='{0}' NewParentId='{1}'", Id, NewParentId);
        }
    }
}
