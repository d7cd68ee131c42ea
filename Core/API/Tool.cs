using System.Reflection;
using JalvaRa.Utils;

namespace JalvaRa.API
{
    /// <summary>
    /// How this program names itself to the MeldaRix API.
    /// </summary>
    public static class Tool
    {
        public static string GetToolId()
        {
            return CommonUtils.IsMono ? "MeldaRixSyncMac" : "MeldaRixSyncWindows";
        }

        /// <summary>
        /// The version of this library, which ships with every program of the product.
        /// </summary>
        public static string GetVersionString()
        {
            return typeof(Tool).Assembly.GetName().Version.ToString();
        }

        public static string GetUserAgentString()
        {
            return GetToolId() + "/" + GetVersionString();
        }

        /// <summary>
        /// The secret that an administrator sets by policy to allow sync where the account has
        /// it turned off; empty when none is set. With trace on, whether one is set is logged.
        /// </summary>
        public static string GetCustomSharedSecret(bool trace)
        {
            var secret = SyncCommon.Settings.Settings.Policy.CustomSharedSecret ?? string.Empty;
            if (trace)
            {
                var functionTrace = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                functionTrace.Exit("Custom shared secret set: {0}", secret.Length > 0);
            }

            return secret;
        }
    }
}
