using GoogleAnalytics.Core;
using System;
using System.Globalization;
using Win32Registry = Microsoft.Win32.Registry;
using Obrotro.MeldaRix.GarsaVan.Utils;
using SyncCommon.Settings;
using System.Windows.Forms;

namespace Obrotro.MeldaRix.GarsaVan.Analytics
{
    /// <summary>
    /// Supplies platform details to the analytics tracker. On Mono, screen values keep their
    /// defaults and the user agent stays null.
    /// </summary>
    public class DesktopPlatformInfoProvider : IPlatformInfoProvider
    {
        #region events

        public event EventHandler ViewPortResolutionChanged;
        public event EventHandler ScreenResolutionChanged;
        #endregion

        #region storageFields

        private string _userAgent = null;
        private string _anonymousClientId;
        private Dimensions _screenResolution;

        #endregion

        private static DesktopPlatformInfoProvider _instance;

        /// <summary>
        /// Constructor
        /// </summary>
        private DesktopPlatformInfoProvider()
        {
            // The screen is queried only off Mono, so on Mono _screenResolution keeps its default
            // value.
            if (!SFSUtils.IsMono)
            {
                _screenResolution = new Dimensions(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
            }
        }

        /// <summary>
        /// Get the singleton instance
        /// </summary>
        public static DesktopPlatformInfoProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DesktopPlatformInfoProvider();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Occur when the analytics tracking information was updated.
        /// </summary>
        public void OnTracking()
        {

        }

        /// <summary>
        /// Get the user agent.
        /// <see cref="https://msdn.microsoft.com/ru-ru/library/ms537503(v=vs.85).aspx"/>
        /// </summary>
        public string GetUserAgent()
        {
            // Built once and cached. On Mono it is never built, so every call returns null.
            if (_userAgent == null && !SFSUtils.IsMono)
            {
                string version = GetWindowsVersion();

                // Example: a major of 10 and a minor of 0 yield "Windows NT 10.0" in the string.
                _userAgent = String.Format("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT {0}; Trident/6.0)", version);
            }

            return _userAgent;
        }

        /// <summary>
        /// Get the Windows verion
        /// </summary>
        /// <returns></returns>
        private string GetWindowsVersion()
        {
            // A missing CurrentVersion key falls back to the fixed "6.1" below.
            using (var key = Win32Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key == null)
                {
                    return "6.1"; //(win 7)
                }

                var major = key.GetValue("CurrentMajorVersionNumber");
                var minor = key.GetValue("CurrentMinorVersionNumber");

                // The string value is returned as is; if it is also absent, the cast yields null.
                if (major == null || minor == null)
                {
                    //Windows NT 6.3 doesn't have CurrentMajorVersionNumber and CurrentMinorVersionNumber
                    return (string)key.GetValue("CurrentVersion");
                }

                return String.Format("{0}.{1}", major, minor);
            }
        }

        /// <summary>
        /// Gets or sets the anonymous client id.
        /// </summary>
        /// <value>
        /// The anonymous client id.
        /// </value>
        public string AnonymousClientId
        {
            get
            {
                // Read from settings on first use only. While settings hold null it is re-read on
                // every call, but a later change to settings is not seen once cached.
                if (_anonymousClientId == null)
                {
                    _anonymousClientId = SyncCommon.Settings.Settings.Analytics.ClientId;
                }
                return _anonymousClientId;
            }
            set { _anonymousClientId = value; }
        }

        /// <summary>
        /// The color depth of the browser, in bits per pixel.
        /// </summary>
        public int? ScreenColorDepthBits
        {
            get
            {
                if (!SFSUtils.IsMono)
                {
                    return Screen.PrimaryScreen.BitsPerPixel;
                }
                else
                {
                    // Mono reports zero rather than null.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gets the user language
        /// </summary>
        public string UserLanguage
        {
            get { return CultureInfo.CurrentUICulture.Name; }
        }

        /// <summary>
        /// Gets or sets the view port resolution.
        /// <see cref="http://en.wikipedia.org/wiki/Viewport"/>
        /// </summary>
        public Dimensions ViewPortResolution { get; set; }

        /// <summary>
        /// Raises the event on every call, even if the size is unchanged, unlike ScreenResolution.
        /// </summary>
        public void SetViewPortResolution(int width, int height)
        {
            ViewPortResolution = new Dimensions(width, height);
            if (ViewPortResolutionChanged != null)
            { ViewPortResolutionChanged(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Gets or sets the screen resolution. Returns the primary screen's bounds.
        /// <see cref="http://www.w3schools.com/jsref/prop_screen_width.asp"/>
        /// <see cref="http://www.w3schools.com/jsref/prop_screen_height.asp"/>
        /// </summary>
        public Dimensions ScreenResolution
        {
            get
            {
                return _screenResolution;
            }

            set
            {
                // An equal value returns early, so the changed event fires only when the value
                // actually differs.
                if (value == _screenResolution)
                {
                    return;
                }

                _screenResolution = value;
                if (ScreenResolutionChanged != null)
                { ScreenResolutionChanged(this, EventArgs.Empty); }
            }
        }
    }
}
