using Obrotro.Sync.Service.Authentication;

namespace Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Password
{
    /// <summary>
    /// Opens the dialog that signs the user in again.
    /// </summary>
    public interface IPasswordResetForm
    {
        void LaunchPasswordReset(ISyncAuthenticationService authService, IMeldaRixClientProvider sfClientProvider, bool syncNotEnabledMode);
    }
}
