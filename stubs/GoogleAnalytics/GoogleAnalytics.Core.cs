// Plain stand-in for the Google Analytics tracker library (GoogleAnalytics.Core), an outside
// analytics service: only the members the engine calls. It sends nothing and records nothing
// outside the process.
using System;

namespace GoogleAnalytics.Core
{
    public interface IPlatformInfoProvider
    {
        event EventHandler ViewPortResolutionChanged;
        event EventHandler ScreenResolutionChanged;
        void OnTracking();
        string GetUserAgent();
        string AnonymousClientId { get; set; }
        int? ScreenColorDepthBits { get; }
        string UserLanguage { get; }
        Dimensions ViewPortResolution { get; }
        Dimensions ScreenResolution { get; }
    }

    public struct Dimensions
    {
        public Dimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public static bool operator ==(Dimensions a, Dimensions b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Dimensions a, Dimensions b) => !(a == b);
        public override bool Equals(object obj) => obj is Dimensions && this == (Dimensions)obj;
        public override int GetHashCode() => Width * 31 + Height;
    }

    public class TrackerManager
    {
        private readonly IPlatformInfoProvider _platformInfoProvider;

        public TrackerManager(IPlatformInfoProvider platformInfoProvider)
        {
            _platformInfoProvider = platformInfoProvider;
        }

        public Tracker GetTracker(string trackingId)
        {
            return new Tracker(trackingId, _platformInfoProvider);
        }
    }

    /// <summary>
    /// Each hit asks the platform for its tracking data, as a real tracker would, and goes no
    /// further.
    /// </summary>
    public class Tracker
    {
        private readonly IPlatformInfoProvider _platformInfoProvider;

        internal Tracker(string trackingId, IPlatformInfoProvider platformInfoProvider)
        {
            TrackingId = trackingId;
            _platformInfoProvider = platformInfoProvider;
        }

        public string TrackingId { get; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public bool IsAnonymizeIpEnabled { get; set; }
        public bool IsUseSecure { get; set; }

        public void SetStartSession(bool value)
        {
        }

        public void SendView(string screenName)
        {
            _platformInfoProvider.OnTracking();
        }
    }
}
