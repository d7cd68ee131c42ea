namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Response details in data type / format used by Sync lib
    /// </summary>
    public class UserGetByIdResponse
    {
        /// <summary>
        /// Just informational
        /// </summary>
        public string UserName { get; internal set; }

        /// <summary>
        /// . e.g. 'uXXcYY1fGm'
        /// </summary>
        public string Id { get; internal set; }
    }
}
