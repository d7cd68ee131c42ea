namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    /// <summary>
    /// Types of items
    /// </summary>
    public enum SfItemType
    {
        Folder = 0,

        File = 1,

        Link = 2,

        Note = 3,

        /// <summary>
        /// Fallback value to use when existing codes don't apply.
        /// This way, we can use exhaustive matching.
        /// </summary>
        Unknown = 4,
    }
}
