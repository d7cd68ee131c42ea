using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Requests;

namespace Obrotro.MeldaRix.ApiV3
{
    /// <summary>
    /// ApiV3 Api calls made in a particular way so we can use them in sfapiv3 Sync lib code.
    /// </summary>
    /// <typeparam name="ApiModel">The type of object returned from the API call/query before being translated.</typeparam>
    /// <typeparam name="SyncModel">The type of object ready for the Sync lib for each API call.</typeparam>
    public interface IApiCall<ApiModel, SyncModel> : IApiCallBase
        where ApiModel : class
    {
        /// <summary>
        /// The ApiV3 Query that we'll call to kickstart the API request.
        /// </summary>
        IQuery<ApiModel> Query(IInternalMeldaRixClient sfClient);

        /// <summary>
        /// Given the output from the API query, translate into an object to be transferred over the wire.
        /// </summary>
        SyncModel Result(ApiModel apiModel);
    }


    /// <summary>
    /// ApiV3 Api call with manual transfer code made in a particular way so we can use them in sfapiv3 Sync lib code.
    /// </summary>
    /// <typeparam name="ApiModel">The type of object returned from the API call/query before being translated.</typeparam>
    /// <typeparam name="SyncModel">The type of object ready for the Sync lib for each API call.</typeparam>
    public interface ITransferApiCall<ApiModel, SyncModel> : IApiCallBase
        where ApiModel : class
    {
        /// <summary>
        /// The ApiV3 Query that we'll call to kickstart the API request.
        /// </summary>
        IQuery<ApiModel> Query(IInternalMeldaRixClient sfClient);

        /// <summary>
        /// Given the output from the API query, translate into an object to be transferred over the wire.
        /// </summary>
        SyncModel Transfer(IInternalMeldaRixClient sfClient, ApiModel apiModel);
    }

    /// <summary>
    /// ApiV3 Api calls made in a particular way so we can use them in sfapiv3 Sync lib code.
    /// </summary>
    public interface IApiCall : IApiCallBase
    {
        /// <summary>
        /// The ApiV3 Query that we'll call to kickstart the API request.
        /// </summary>
        IQuery Query(IInternalMeldaRixClient sfClient);
    }

    /// <summary>
    /// Any ApiV3 Api calls must implement these methods that are used by our Sync lib parameter logging and validation code.
    /// </summary>
    public interface IApiCallBase
    {
        /// <summary>
        /// True if the parameters are valid for this ApiV3 Call.
        /// </summary>
        bool ValidateParameters();

        /// <summary>
        /// Convert the properties of this API request into a string.
        /// </summary>
        string ParametersToString();
    }



}
