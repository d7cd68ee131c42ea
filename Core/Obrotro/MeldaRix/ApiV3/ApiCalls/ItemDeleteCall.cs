using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Deletes a file, with all its versions, or a folder with everything in it.
    /// </summary>
    public class ItemDeleteCall : IApiCall
    {
        public string Id { get; set; }

        public IQuery Query(IInternalMeldaRixClient api)
        {
            return api.Items.Delete(api.Items.GetAlias(Id));
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateItemId(Id);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall ItemDelete: Id='{0}'", Id);
        }
    }
}
