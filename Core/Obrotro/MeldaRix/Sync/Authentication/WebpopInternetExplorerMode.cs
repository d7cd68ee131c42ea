using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    /// <summary>
    /// Makes the WebBrowser control of this program (the sign-in pages) render in the standards
    /// mode of the installed Internet Explorer instead of the IE7 mode it has by default, through
    /// the program's FEATURE_BROWSER_EMULATION value.
    /// </summary>
    public static class WebpopInternetExplorerMode
    {
        private const string InternetExplorerKey = @"SOFTWARE\Microsoft\Internet Explorer";
        private const string BrowserEmulationKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        /// <summary>
        /// Writes nothing when no Internet Explorer version is found.
        /// </summary>
        public static void SetUseCurrentIERegistryKey()
        {
            var version = GetCurrentInternetExplorerVersion();
            if (version == InternetExplorerVersion.None)
            {
                return;
            }

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(BrowserEmulationKey))
                {
                    // The value is named after the executable, e.g. MeldaRixSync.exe.
                    key.SetValue(AppDomain.CurrentDomain.FriendlyName, (int)version, RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Unable to set the browser emulation mode: " + e.Message);
            }
        }

        private static InternetExplorerVersion GetCurrentInternetExplorerVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(InternetExplorerKey))
            {
                // IE10 and later keep their version in svcVersion; their Version value reads 9.x.
                Version version;
                if (key == null || !Version.TryParse((key.GetValue("svcVersion") ?? key.GetValue("Version")) as string, out version))
                {
                    return InternetExplorerVersion.None;
                }

                switch (version.Major)
                {
                    case 7:
                        return InternetExplorerVersion.IE7;
                    case 8:
                        return InternetExplorerVersion.IE8_Standards;
                    case 9:
                        return InternetExplorerVersion.IE9_Standards;
                    case 10:
                        return InternetExplorerVersion.IE10_Standards;
                    default:
                        return version.Major > 10 ? InternetExplorerVersion.IE11_Edge : InternetExplorerVersion.None;
                }
            }
        }
    }
}
