/*
 * Opens the preferences window, or sends the user to initial setup when the user settings are not
 * configured yet. A loaded window is focused rather than opened twice; otherwise a new
 * PreferencesViewModel is built from the injected services and shown modally.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.Sync.Service.Authentication;
using PreferencesUI;
using PreferencesUI.ViewModel;
using JalvaRa.Diagnostics;
using SyncCommon.Settings;
using SyncEngineDirectAPI;

namespace Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Preferences
{
    public class PreferencesForm : IPreferencesForm
    {
        private readonly IProgramCallback _programCallback;
        private ISyncAuthenticationService _authService;
        private ISyncEventService _eventService;
        private IMeldaRixClientProvider _sfClientProvider;
        private DirectAPI _directApi;
        private readonly string _syncApplicationId;
        private PreferencesWindow _preferencesWindow;

        public PreferencesForm(IProgramCallback programCallback, ISyncAuthenticationService authService, ISyncEventService eventService, IMeldaRixClientProvider sfClientProvider, DirectAPI directApi)
        {
            _programCallback = programCallback;
            _authService = authService;
            _eventService = eventService;
            _sfClientProvider = sfClientProvider;
            _directApi = directApi;
        }

        public void LaunchPreferences()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                if (!Settings.User.IsConfigured)
                {

                    // The event hands off to initial setup, and no preferences window is created
                    // in this case.
                    _eventService.Publish(new DisplayInitialSetupEvent());
                    return;
                }

                try
                {
                    // ShowDialog blocks until the window closes, after which IsLoaded is false, so
                    // each later call builds a fresh view model and window.
                    if (_preferencesWindow != null && _preferencesWindow.IsLoaded)
                    {
                        _preferencesWindow.Focus();
                    }
                    else
                    {
                        var viewModel = new PreferencesViewModel(_programCallback, _authService, _eventService, _sfClientProvider, _directApi, false);
                        _preferencesWindow = new PreferencesWindow(viewModel);
                        _preferencesWindow.ShowDialog();
                    }
                }
                catch (Exception e)
                {
                    // Failures while creating or showing the window are only traced, not rethrown,
                    // so the caller never sees them.
                    Trace.WriteLine(e.ToString());
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("MeldaRixSyncConfig failed to start with error: " + e.Message, "MainCore");
            }
            ft.Exit();
        }
    }

}
