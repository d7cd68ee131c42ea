namespace Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous
{
    /// <summary>
    /// Response details in data type / format used by Sync lib
    /// </summary>
    public class GetBrandingResponse
    {
        /// <summary>
        /// The name of the company.
        /// </summary>
        public string CompanyName { get; internal set; }
    }
}
