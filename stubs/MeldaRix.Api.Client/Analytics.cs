// Stand-in for the maker's client analytics base (MeldaRix.Client.Core.Services.Analytics): the
// abstract service and the types its overrides take, as the engine's analytics service uses them.
namespace MeldaRix.Client.Core.Services.Analytics
{
    public enum ManagementType
    {
        NotSet
    }

    public enum AppType
    {
        DirectInformation
    }

    public class AnalyticsClientSettings
    {
        public string AppName { get; set; }
        public string AppTrackingId { get; set; }
        public string AppVersion { get; set; }
        public string ClientId { get; set; }
        public ManagementType ManagementType { get; set; }
        public AppType AppType { get; set; }
    }

    public class CustomDimension
    {
    }

    public class EventTiming
    {
    }

    public class EventAction
    {
    }

    public class AnalyticsPage
    {
    }

    public abstract class MeldaRixAnalyticsService
    {
        public abstract void InitializeService(AnalyticsClientSettings settings);
        public abstract void SetCustomDimension(CustomDimension dimension, string value);
        public abstract void Dispatch();
        public abstract void SendTiming(EventTiming timing, System.TimeSpan time);
        public abstract void SendEvent(EventAction action);
        public abstract void SendView(AnalyticsPage screenName);
        public abstract void SendException(System.Exception ex, bool isFatal);
        public abstract void SetStartSession(bool value);
    }
}
