using GoogleAnalytics.Core;
using MeldaRix.Client.Core.Services.Analytics;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using SyncCommon.Settings;
using System;
using System.Reflection;
using Obrotro.MeldaRix.GarsaVan.Utils;
using SyncCommon.Events.Models.State.Authentication;

namespace Obrotro.MeldaRix.GarsaVan.Analytics
{
    /// <summary>
    /// Only SendHeartbeat reaches the tracker; the overrides below send nothing.
    /// </summary>
    public class SyncAnalyticsService : MeldaRixAnalyticsService
    {
        private Tracker _tracker;
        public const string AppId = "UA-00000000-0";
        public const string SyncTypeWin = "Windows";
        public const string SyncTypeMac = "Mac";
        public static string AppName = "MeldaRix Sync";

        /// <summary>
        /// Constructor receives the eventService and creates this analytics service
        /// </summary>
        /// <param name="eventService"></param>
        public SyncAnalyticsService(ISyncEventService eventService)
        {
            CreateService(eventService);
        }

        /// <summary>
        /// Called by the constructor to build the service.
        /// If this is for mac, then the AppName is prefixed with Mac, otherwise, Windows
        /// is added to the AppName.  We also create an unique guid if one does not
        /// already exist. Then that value is saved to the settings.
        /// </summary>
        public void CreateService(ISyncEventService eventService)
        {
            
            if (SFSUtils.IsMono)
            {
                // The prefix is added to the static name, giving e.g. "Mac MeldaRix Sync".
                AppName = "Mac " + AppName;
            }
            else
            {
                AppName = "Windows " + AppName;
            }

            // The id is generated once and stored in settings, so later runs reuse the same
            // anonymous id. DesktopPlatformInfoProvider reads it from there too.
            if (SyncCommon.Settings.Settings.Analytics.ClientId == null)
            {
                SyncCommon.Settings.Settings.Analytics.ClientId = Guid.NewGuid().ToString();
                
            }

            // Must come after the id is set, because ClientId is copied from settings here.
            AnalyticsClientSettings analyticsClientSettings = new AnalyticsClientSettings()
            {
                AppName = SyncAnalyticsService.AppName,
                AppTrackingId = SyncAnalyticsService.AppId,
                AppVersion = GetVersionNumber(),
                ClientId = SyncCommon.Settings.Settings.Analytics.ClientId,
                ManagementType = ManagementType.NotSet,
                AppType = AppType.DirectInformation
            };

            // Must run before subscribing, because SendHeartbeat uses the _tracker created here.
            this.InitializeService(analyticsClientSettings);

            //listen to the MeldaRix token changed event from the SyncEventService
            eventService.Subscribe(new SyncEventHandler<MeldaRixTokenIsSetEvent>(this.SendHeartbeat));
        }

        public override void SetCustomDimension(CustomDimension dimension, string value)
        {
        
        }

        public override void Dispatch()
        {
            
        }

        public override void SendTiming(EventTiming timing, TimeSpan time)
        {
            
        }

        public override void SendEvent(EventAction action)
        {
            
        }

        public override void SendView(AnalyticsPage screenName)
        {
            
        }

        public override void SendException(Exception ex, bool isFatal)
        {
            
        }

        public override void SetStartSession(bool value)
        {
        }

        /// <summary>
        /// Initializes the service.
        /// </summary>
        /// <param name="settings"></param>
        public override void InitializeService(AnalyticsClientSettings settings)
        {

            TrackerManager manager = new TrackerManager(DesktopPlatformInfoProvider.Instance);
            this._tracker = manager.GetTracker(settings.AppTrackingId);
            this._tracker.AppName = settings.AppName;
            this._tracker.AppVersion = settings.AppVersion;
            // The client IP is anonymized and hits are sent over a secure connection.
            this._tracker.IsAnonymizeIpEnabled = true;
            this._tracker.IsUseSecure = true;
            
        }

        /// <summary>
        /// Sends the Heartbeat event.
        /// </summary>
        public void SendHeartbeat(ISyncEvent syncEvent)
        {
            // Each token-set event starts a new session and sends one view named "View".
            this._tracker.SetStartSession(true);
            this._tracker.SendView("View");
        }

        protected string GetVersionNumber()
        {
            
            // On Mono the version sent is an empty string.
            if (!SFSUtils.IsMono)
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            else
            {
                return "";
            }
        }
        
    }
}
