/*
 * Three tray balloon descriptions, each giving a notification's text, icon and close behavior, and
 * what happens on a click through ISyncMonitorForm. The update and survey balloons keep the data
 * they were built with, use the product icon with no standard icon and stay open until dismissed.
 * The configuration balloon uses the standard warning icon, closes on its own and opens
 * preferences when clicked.
 */
using System.Drawing;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade;
using Obrotro.MeldaRixSync.Dashboard.ViewModels.Interfaces.Utilities;
using Obrotro.MeldaRixSync.Monitor.Properties;
using Hardcodet.Wpf.TaskbarNotification;

namespace Obrotro.MeldaRixSync.Monitor.TaskbarItem
{
    /// <summary>
    /// Balloon informing about update availability
    /// </summary>
    class UpdateAvailableBalloon : IBalloon
    {
        /// <summary>
        /// Kept so that a click shows the same update that raised the balloon.
        /// </summary>
        private readonly UpdateAvailable _update;

        public UpdateAvailableBalloon(UpdateAvailable update)
        {
            _update = update;
        }

        public string Message => Resources.Update_Ballon_Message;

        public Icon CustomIcon => Resources.product_icon;

        public BalloonIcon Icon => BalloonIcon.None;

        public bool AutoClose => false;

        public void Clicked(ISyncMonitorForm form)
        {
            form.ShowUpdateAvailable(_update);
        }
    }

    /// <summary>
    /// Balloon informing about survey availability
    /// </summary>
    class SurveyAvailableBalloon : IBalloon
    {
        private readonly string _surveyUrl;

        public SurveyAvailableBalloon(string surveyUrl)
        {
            _surveyUrl = surveyUrl;
        }

        public string Message => Resources.Feedback_Balloon_Text;

        public Icon CustomIcon => Resources.product_icon;

        public BalloonIcon Icon => BalloonIcon.None;

        public bool AutoClose => false;

        public void Clicked(ISyncMonitorForm form)
        {
            form.ShowSurvey(_surveyUrl);
        }
    }

    /// <summary>
    /// Balloon informing that no jobs are configured
    /// </summary>
    class NeedConfigurationBalloon : IBalloon
    {
        public string Message => Resources.NoJobsConfigured;

        /// <summary>
        /// There is no custom icon here; the balloon relies on BalloonIcon.Warning below.
        /// </summary>
        public Icon CustomIcon => null;

        public BalloonIcon Icon => BalloonIcon.Warning;

        public bool AutoClose => true;

        public void Clicked(ISyncMonitorForm form)
        {
            form.LaunchPreferences();
        }
    }
}
