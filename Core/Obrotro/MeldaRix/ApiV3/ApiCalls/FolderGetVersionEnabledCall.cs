using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Whether the cloud keeps earlier versions of the files in a folder.
    /// </summary>
    public class FolderGetVersionEnabledCall : IApiCall<Item, FolderGetVersionEnabledResponse>
    {
        public string FolderId { get; set; }
        public string ZKProxyUriBase { get; set; }

        public IQuery<Item> Query(IInternalMeldaRixClient api)
        {
            return api.Items.Get(api.Items.GetUri(FolderId, ZKProxyUriBase))
                .Select(item => (item as Folder).Info.IsVersioningEnabled);
        }

        public FolderGetVersionEnabledResponse Result(Item result)
        {
            return new FolderGetVersionEnabledResponse
            {
                VersioningEnabled = (result as Folder)?.Info?.IsVersioningEnabled ?? false
            };
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateFolderId(FolderId);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FolderGetVersionEnabled: FolderId='{0}'", FolderId);
        }
    }

    public class FolderGetVersionEnabledResponse
    {
        /// <summary>
        /// Only this assembly sets the value.
        /// </summary>
        public bool VersioningEnabled { get; internal set; }
    }
}
