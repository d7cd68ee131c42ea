namespace Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Preferences
{
    /// <summary>
    /// Opens the preferences, or the setup of an account that is not configured.
    /// </summary>
    public interface IPreferencesForm
    {
        void LaunchPreferences();
    }
}
