namespace SyncUnlinkApp.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strings of the unlink tool, from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("SyncUnlinkApp.Properties.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string ProductName => ResourceManager.GetString("ProductName", Culture);

        internal static string UnlinkAccountConfirmation => ResourceManager.GetString("UnlinkAccountConfirmation", Culture);
    }
}
