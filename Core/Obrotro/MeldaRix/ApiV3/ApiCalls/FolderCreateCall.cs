using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Creates a folder under the parent; when the parent already holds a folder of that name,
    /// that folder is the result.
    /// </summary>
    public class FolderCreateCall : IApiCall<Folder, FolderCreateResponse>
    {
        public string ParentId { get; set; }
        public string FolderName { get; set; }
        public string ZKProxyUriBase { get; set; }

        public IQuery<Folder> Query(IInternalMeldaRixClient api)
        {
            // The folder name goes into both Name and FileName.
            return api.Items.CreateFolder(api.Items.GetUri(ParentId, ZKProxyUriBase), new Folder { Name = FolderName, FileName = FolderName });
        }

        public FolderCreateResponse Result(Folder result)
        {
            // Only the id of the created or existing folder is kept.
            return new FolderCreateResponse { FolderId = result.Id };
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateFolderId(ParentId) && ParameterValidation.ValidateFolderName(FolderName);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FolderCreate: ParentId='{0}' FolderName='{1}'", ParentId, FolderName);
        }
    }

    public class FolderCreateResponse
    {
        /// <summary>
        /// Only this assembly sets the id.
        /// </summary>
        public string FolderId { get; internal set; }
    }
}
