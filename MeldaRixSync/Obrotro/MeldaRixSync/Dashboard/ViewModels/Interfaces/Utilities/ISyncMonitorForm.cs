using Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade;

namespace Obrotro.MeldaRixSync.Dashboard.ViewModels.Interfaces.Utilities
{
    /// <summary>
    /// What the balloons and the survey provider ask of the tray form.
    /// </summary>
    public interface ISyncMonitorForm
    {
        void LaunchPreferences();

        void ShowUpdateAvailable(UpdateAvailable update);

        void ShowSurvey(string url);

        void SurveyOptedOut();

        void SurveyCompleted();
    }
}
