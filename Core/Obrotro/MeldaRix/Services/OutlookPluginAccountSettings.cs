/*
 * Holds link expiration settings; the constructor starts with an empty default and the lock off,
 * so the default is not null unless reassigned.
 */
namespace Obrotro.MeldaRix.Services
{
    public class OutlookPluginAccountSettings
    {
        public string LinkExpirationDefault { get; set; }
        public bool LinkExpirationLocked { get; set; }

        public OutlookPluginAccountSettings()
        {
            LinkExpirationDefault = string.Empty;
            LinkExpirationLocked = false;
        }
    }
}
