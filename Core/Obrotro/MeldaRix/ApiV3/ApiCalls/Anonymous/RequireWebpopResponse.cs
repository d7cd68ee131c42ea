namespace Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous
{
    /// <summary>
    /// Response details in a format ready to be used by the Sync lib.
    /// </summary>
    public class RequireWebpopResponse
    {
        /// <summary>
        /// Informational, do you really need webpop for this user/subdomain?
        /// </summary>
        public bool RequireWebpop { get; internal set; }
    }
}
