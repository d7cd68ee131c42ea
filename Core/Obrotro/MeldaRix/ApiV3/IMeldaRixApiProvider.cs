using JalvaRa.API;

namespace Obrotro.MeldaRix.ApiV3
{
    /// <summary>
    /// Given an api usage, you can get a newly created api object with authentication
    /// and settings already filled in.
    /// </summary>
    public interface IMeldaRixApiProvider
    {
        /// <summary>
        /// Get the api associated with the specified usage type.
        /// </summary>
        bool TryGet(ApiUsage apiUsage, out MeldaRixApi sfApi);
    }
}
