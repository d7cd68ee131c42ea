namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Currently only used for UserGetCurrent side of things.
    /// </summary>
    public enum UserType
    {
        Admin,

        Employee,

        Client,

        /// <summary>
        /// Values are implicit, so reordering these entries changes their numbers.
        /// </summary>
        Unknown,

        // Other names of Client: a user who may not sync.
        Sync = Client,
        Http = Client,
    }
}
