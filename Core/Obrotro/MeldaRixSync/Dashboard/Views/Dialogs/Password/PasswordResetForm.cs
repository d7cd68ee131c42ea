/*
 * Owns at most one PasswordReset form and decides how it is shown. LaunchPasswordReset first
 * refreshes the stored authentication type, then builds or reuses the form for the requested mode.
 * In sync-not-enabled mode the form is simply shown; otherwise SAML, Obrotro and SSO types
 * authenticate silently and other types show the form. The form field is cleared when the form
 * closes, and a user-authenticated event closes a visible form.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.Sync.Service.Authentication;
using Obrotro.MeldaRixSync.Config.UI;
using Obrotro.MeldaRixSync.Monitor.ConfigUI;
using JalvaRa;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using SyncCommon.Settings;

using Utilities;

namespace Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Password
{
    public class PasswordResetForm : IPasswordResetForm
    {
        private PasswordReset _passwordReset;
        private ISyncEventService _eventService;
        /// <summary>
        /// Starts false, so only a call in sync-not-enabled mode, or a later switch back, goes
        /// through the mode-change branch.
        /// </summary>
        private bool _syncNotEnabledMode;

        public PasswordResetForm(ISyncEventService eventService)
        {
            _eventService = eventService;
            _eventService.Subscribe<MeldaRixUserAuthenticatedEvent>(InvokerOnUiThread.WrapActionInCurrentContext<MeldaRixUserAuthenticatedEvent>(HandleMeldaRixUserAuthenticatedEvent));
        }

        private void HandleMeldaRixUserAuthenticatedEvent(MeldaRixUserAuthenticatedEvent meldaRixUserAuthenticatedEvent)
        {
            // A hidden form is left alone for reuse; closing a visible one raises FormClosed,
            // which clears the field.
            if (_passwordReset != null && _passwordReset.Visible)
            {
                _passwordReset.Close();
            }
        }
        public void LaunchPasswordReset(ISyncAuthenticationService authService, IMeldaRixClientProvider sfClientProvider, bool syncNotEnabledMode)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "bSyncNotEnabledMode:{0}", syncNotEnabledMode);
            try
            {
                var userAuthType = Settings.User.AuthType;
                var resetAuthType = userAuthType;

                ft.Log(FunctionTraceLevel.Verbose, @"Existing job(s) authentication type: {0}", userAuthType);
                try
                {
                    // A differing result is written back to Settings.User.AuthType; on an
                    // exception the saved type stays and drives the choice below.
                    resetAuthType = AuthTypeHelper.RetrieveAuthenticationType(userAuthType);
                    if (resetAuthType != userAuthType)
                    {
                        Settings.User.AuthType = resetAuthType;
                        ft.Log(FunctionTraceLevel.Verbose, @"Changing authentication type from {0} to {1}", userAuthType, resetAuthType);
                    }
                }
                catch (Exception ex)
                {
                    ft.Error("Exception when retrieving authentication type. Keep current authentication type: {0}", resetAuthType);
                    ft.Except(ex);
                }

                // Switching mode closes any existing form, so the one shown matches the requested
                // mode.
                if (_syncNotEnabledMode != syncNotEnabledMode)
                {
                    _syncNotEnabledMode = syncNotEnabledMode;
                    if (_passwordReset != null)
                    {
                        // Unsubscribing first keeps PasswordReset_FormClosed from running during
                        // Close, so the field is cleared here instead.
                        _passwordReset.FormClosed -= PasswordReset_FormClosed;
                        _passwordReset.Close();
                        _passwordReset.Dispose();
                        _passwordReset = null;
                    }
                }
                // A hidden but not closed form is reused within the same mode.
                if (_passwordReset == null)
                {
                    if (_syncNotEnabledMode)
                    {
                        _passwordReset = new PasswordReset(authService, sfClientProvider, true);
                        _passwordReset.FormClosed += PasswordReset_FormClosed;
                        _passwordReset.Show();
                        // This mode returns straight after Show, so the silent authentication
                        // branch applies only in normal mode.
                        return;
                    }

                    _passwordReset = new PasswordReset(authService, sfClientProvider, false);
                    _passwordReset.FormClosed += PasswordReset_FormClosed;
                }
                else if (_syncNotEnabledMode)
                {
                    _passwordReset.Show();
                    return;
                }

                // For example, a stored MeldaRixSaml type calls SilentAuthenticateSaml(false)
                // without showing the form, while any type not listed shows it.
                if (resetAuthType == SfAuthenticationType.MeldaRixSaml 
                    || resetAuthType == SfAuthenticationType.Obrotro 
                    || resetAuthType == SfAuthenticationType.MeldaRixSsoWindows
                    || resetAuthType == SfAuthenticationType.MeldaRixSsoSAuth)
                {                    
                    _passwordReset.SilentAuthenticateSaml(false);
                }
                else
                {
                    _passwordReset.Show();
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
                ft.Exit();
            }
            finally
            {
                ft.Exit();
            }
        }

        public void PasswordReset_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Clearing the field makes the next LaunchPasswordReset build a new form instead of
            // reusing a closed one.
            _passwordReset.FormClosed -= PasswordReset_FormClosed;
            _passwordReset = null;
        }
    }
}
