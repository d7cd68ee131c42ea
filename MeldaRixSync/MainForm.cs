using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Hardcodet.Wpf.TaskbarNotification;
using JalvaRa.Diagnostics;
using JalvaRa.Utils;
using MeldaRix.Client.Survey;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan.Events.Models;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Nps;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life.Migration;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Status;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Status.System.Services;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRixSync.Config.UI;
using Obrotro.MeldaRixSync.Dashboard.ViewModels.Interfaces.Utilities;
using Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Password;
using Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Preferences;
using Obrotro.MeldaRixSync.Monitor.Properties;
using Obrotro.MeldaRixSync.Monitor.TaskbarItem;
using Obrotro.MeldaRixSync.Monitor.Utils;
using Obrotro.Sync.Service.Authentication;
using SyncCommon.Settings;
using SyncEngineDirectAPI;
using Utilities;
using DashboardResources = Obrotro.MeldaRixSync.Dashboard.Properties.Resources;

namespace Obrotro.MeldaRixSync.Monitor
{
    /// <summary>
    /// The tray form: a hidden window that owns the notification-area icon, its menu and its
    /// balloons. The icon follows the system status; the menu and the balloons act through the
    /// engine's events and DirectAPI. Events and pipe messages arrive on other threads and are
    /// handled on the UI thread.
    /// </summary>
    public class MainForm : Form, IIpcEventHandler, ISyncMonitorForm
    {
        /// <summary>
        /// The user is idle after a minute without input (SessionIdleHelper); the event is
        /// refreshed at that rate.
        /// </summary>
        private const int SessionIdleUpdateIntervalMs = 60 * 1000;
        private const int BalloonTimeoutMs = 10 * 1000;
        /// <summary>
        /// A remote wipe whose stages failed is asked for again after a minute.
        /// </summary>
        private const int RemoteWipeRetryIntervalMs = 60 * 1000;

        private readonly SecureEventWaitHandle _syncCloseEvent;
        private readonly ISyncAuthenticationService _authService;
        private readonly IMeldaRixClientProvider _clientProvider;
        private readonly DirectAPI _directApi;
        private readonly ISyncEventService _eventService;
        private readonly SyncEngineExceptionToStateEventTranslator _exceptionTranslator;
        private readonly NotifyIcon _notifyIcon;
        private readonly ToolStripMenuItem _pauseMenuItem;
        private readonly ShutdownBlocker _shutdownBlocker;
        private readonly Timer _sessionIdleTimer;
        private readonly Timer _remoteWipeTimer;
        private IPreferencesForm _preferencesForm;
        private readonly PasswordConfigurationForm _passwordConfigurationForm;
        private readonly IPasswordResetForm _passwordResetForm;
        private SystemStatus _systemStatus;
        private IBalloon _balloon;

        public MainForm(SecureEventWaitHandle syncCloseEvent, ISyncAuthenticationService authService,
            IMeldaRixClientProvider clientProvider, DirectAPI directApi, ISyncEventService eventService,
            SystemStatusTransitionManager systemStatusTransitionManager)
        {
            _syncCloseEvent = syncCloseEvent;
            _authService = authService;
            _clientProvider = clientProvider;
            _directApi = directApi;
            _eventService = eventService;
            _exceptionTranslator = new SyncEngineExceptionToStateEventTranslator(eventService);
            // Made at once, as it follows the removal of a restricted zone's last job.
            _passwordConfigurationForm = new PasswordConfigurationForm(eventService, directApi);
            _passwordResetForm = new PasswordResetForm(eventService);

            Text = Resources.ProductName;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;

            _pauseMenuItem = new ToolStripMenuItem(DashboardResources.Menu_PauseSync, null, (s, e) => PauseOrResume());
            var menu = new ContextMenuStrip();
            menu.Items.Add(DashboardResources.Menu_SyncNow, null, (s, e) => SyncNow());
            menu.Items.Add(_pauseMenuItem);
            menu.Items.Add(DashboardResources.Menu_Preferences, null, (s, e) => LaunchPreferences());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(DashboardResources.Menu_OpenMeldarixFolder, null, (s, e) => Open(Settings.Folders.RootLocation));
            menu.Items.Add(DashboardResources.Menu_LaunchWebsite, null,
                (s, e) => OpenWebsite(string.Format("https://{0}.{1}", Settings.User.Subdomain, Settings.User.Tld)));
            menu.Items.Add(DashboardResources.Menu_SyncHelp, null, (s, e) => OpenWebsite(DashboardResources.SyncHelpURL));
            menu.Items.Add(new ToolStripSeparator());
            // Raises the close request that Program waits for; it hides the icon, stops the engine
            // and closes this form.
            menu.Items.Add(DashboardResources.Menu_ExitSync, null, (s, e) => _syncCloseEvent.Set());

            _notifyIcon = new NotifyIcon { ContextMenuStrip = menu };
            _notifyIcon.BalloonTipClicked += (s, e) => _balloon?.Clicked(this);

            // The shutdown block reason belongs to this window, so its handle is made here.
            _shutdownBlocker = new ShutdownBlocker(Handle, eventService);
            MeldaRixToolSurvey.Initialize(new CallbackSurveyProvider(this));

            _sessionIdleTimer = new Timer { Interval = SessionIdleUpdateIntervalMs };
            _sessionIdleTimer.Tick += (s, e) => SessionIdleHelper.Instance.UpdateSessionIdleEvent();
            _sessionIdleTimer.Start();
            _remoteWipeTimer = new Timer { Interval = RemoteWipeRetryIntervalMs };
            _remoteWipeTimer.Tick += (s, e) => FinishRemoteWipe();

            eventService.Subscribe(new List<ISyncEventHandler>
            {
                InvokerOnUiThread.WrapActionInCurrentContext<SyncSystemStatusChangeEvent>(e => ShowSystemStatus(e.SystemStatus)),
                InvokerOnUiThread.WrapActionInCurrentContext<DisplayNeedConfigurationBalloonEvent>(e => ShowBalloon(new NeedConfigurationBalloon())),
                InvokerOnUiThread.WrapActionInCurrentContext<DisplaySyncConfiguredBalloonEvent>(e => ShowBalloon(new NoActionBalloon(Resources.SyncConfigured))),
                InvokerOnUiThread.WrapActionInCurrentContext<NpsSurveyAvailableEvent>(e => ShowBalloon(new SurveyAvailableBalloon(e.SurveyUrl))),
                InvokerOnUiThread.WrapActionInCurrentContext<DisplayPreferencesEvent>(e => LaunchPreferences()),
                InvokerOnUiThread.WrapActionInCurrentContext<DisplayPasswordResetEvent>(e => LaunchPasswordReset()),
                // The engine reports so when a restricted zone's proxy refuses the request.
                InvokerOnUiThread.WrapActionInCurrentContext<RestrictedZoneAuthenticationFailureEvent>(HandleRestrictedZoneAuthenticationFailure),
                // The engine reports so when the account's token can no longer be refreshed.
                InvokerOnUiThread.WrapActionInCurrentContext<MeldaRixUserAuthenticationFailureEvent>(e => LaunchPasswordReset()),
                // The engine asks so when the cloud's top folders were renamed; the next start moves them.
                InvokerOnUiThread.WrapActionInCurrentContext<SyncNeedForMigrationIdentifiedEvent>(e => Restart()),
                // The error panel's Restart Sync button.
                InvokerOnUiThread.WrapActionInCurrentContext<RestartSyncClickedEvent>(e => Restart())
            });
            // Subscribed first, so a change made meanwhile still arrives after this one.
            ShowSystemStatus(systemStatusTransitionManager.CurrentTopLevelSystemStatus);
            _notifyIcon.Visible = true;
        }

        /// <summary>
        /// The id of the Event Log entry written when the program exits.
        /// </summary>
        public int EventId => 1;

        public void HideIcon()
        {
            _notifyIcon.Visible = false;
        }

        public void HandleProcArgs(ProcArgs procArgs)
        {
            InvokerOnUiThread.RunMainThreadCandidate(() =>
            {
                // The tree defines no option for a later launch to pass on; they are logged.
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.General);
                trace.Log("Arguments of a later launch: {0}", string.Join(" ", procArgs.Args ?? new string[0]));
                trace.Exit();
            });
        }

        public void HandleUpdateAvailable(UpdateAvailable updateAvailable)
        {
            InvokerOnUiThread.RunMainThreadCandidate(() => ShowBalloon(new UpdateAvailableBalloon(updateAvailable)));
        }

        /// <summary>
        /// Opens the preferences window (WPF), or asks for the setup of an account that is not
        /// configured. Where WPF is missing (Mono) the window cannot be loaded; that is logged.
        /// </summary>
        public void LaunchPreferences()
        {
            try
            {
                (_preferencesForm ?? (_preferencesForm = CreatePreferencesForm())).LaunchPreferences();
            }
            catch (Exception e)
            {
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.General);
                trace.Error("The preferences could not be opened");
                trace.Except(e);
                trace.Exit();
            }
        }

        /// <summary>
        /// Starts the installer that the update service copied for this user.
        /// </summary>
        public void ShowUpdateAvailable(UpdateAvailable update)
        {
            if (File.Exists(update.UpdateFilePath))
            {
                Open(update.UpdateFilePath);
            }
            else
            {
                ShowBalloon(new NoActionBalloon(DashboardResources.UpdateAvailable_FileMissing));
            }
        }

        /// <summary>
        /// The survey pages are the survey service's; they open in the browser.
        /// </summary>
        public void ShowSurvey(string url)
        {
            OpenWebsite(url);
        }

        public void SurveyOptedOut()
        {
            CallEngine(_directApi.NotifySurveyOptedOut);
        }

        public void SurveyCompleted()
        {
            CallEngine(_directApi.NotifySurveyCompleted);
        }

        /// <summary>
        /// The tray program has no window of its own to show.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Hide();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Windows ends the process after this; the engine's pending database writes are
            // given their time first.
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                _shutdownBlocker.Wait();
            }

            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _sessionIdleTimer.Dispose();
            _remoteWipeTimer.Dispose();
            _notifyIcon.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Opens the dialog that signs the user in again.
        /// </summary>
        private void LaunchPasswordReset()
        {
            _passwordResetForm.LaunchPasswordReset(_authService, _clientProvider, false);
        }

        /// <summary>
        /// Starts this program again with this process's id, which the new instance waits for and
        /// ends if need be, then closes as Exit does.
        /// </summary>
        private void Restart()
        {
            Process.Start(Application.ExecutablePath, string.Format("{0} {1}{2}", Program.RESTART_ARGUMENT, Program.PID_ARGUMENT, Process.GetCurrentProcess().Id));
            _syncCloseEvent.Set();
        }

        /// <summary>
        /// Made at the first use, in a method of its own: where WPF is missing, the form's class,
        /// which holds the WPF window, does not load, and that is caught as the window's failure.
        /// </summary>
        private IPreferencesForm CreatePreferencesForm()
        {
            return new PreferencesForm(new ProgramCallback(), _authService, _eventService, _clientProvider, _directApi);
        }

        /// <summary>
        /// Asks for the password of the zone whose proxy refused the request, once per zone.
        /// </summary>
        private void HandleRestrictedZoneAuthenticationFailure(RestrictedZoneAuthenticationFailureEvent e)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.General);
            try
            {
                _passwordConfigurationForm.HandleRZFailure(new Uri(e.SyncStateChangeDetails).Host);
            }
            catch (Exception exception)
            {
                trace.Error("Invalid Uri: {0}", e.SyncStateChangeDetails);
                trace.Except(exception);
            }

            trace.Exit();
        }

        private void ShowSystemStatus(SystemStatus systemStatus)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            var iconContent = SystemStatusToResourceConverter.ConvertSystemStatusToIconContent(systemStatus);
            trace.Log(FunctionTraceLevel.General, "{0}: {1}", systemStatus.GetType().Name, iconContent.ToolTipText);
            _notifyIcon.Icon = iconContent.Icon;
            _notifyIcon.Text = iconContent.ToolTipText;
            _pauseMenuItem.Checked = systemStatus is PausedByUser;

            // The engine's notice of an account without jobs comes while the status is still
            // Initializing, which does not take it; once the engine is up the form gives it again,
            // as DirectAPI does for a screen that finds the account not configured.
            if (!(systemStatus is Initializing) && (_systemStatus == null || _systemStatus is Initializing) && !Settings.User.IsConfigured)
            {
                _eventService.Publish(new SyncUnconfiguredEvent());
            }

            if (systemStatus is Unconfigured && !(_systemStatus is Unconfigured))
            {
                _eventService.Publish(new DisplayNeedConfigurationBalloonEvent());
            }

            _systemStatus = systemStatus;
            // The engine has begun a remote wipe and waits for its host to finish it.
            if (systemStatus is Wiping)
            {
                FinishRemoteWipe();
            }

            trace.Exit();
        }

        /// <summary>
        /// Deletes the sync folders, reports the wipe done and clears the user's settings, which
        /// leaves sync not set up; while a stage fails, it is tried again a minute later.
        /// </summary>
        private void FinishRemoteWipe()
        {
            _remoteWipeTimer.Stop();
            if (_directApi.FinishRemoteWipe())
            {
                _eventService.Publish(new SyncUnconfiguredEvent());
            }
            else
            {
                _remoteWipeTimer.Start();
            }
        }

        private void ShowBalloon(IBalloon balloon)
        {
            _balloon = balloon;
            ToolTipIcon icon;
            switch (balloon.Icon)
            {
                case BalloonIcon.Info:
                    icon = ToolTipIcon.Info;
                    break;
                case BalloonIcon.Warning:
                    icon = ToolTipIcon.Warning;
                    break;
                default:
                    icon = ToolTipIcon.None;
                    break;
            }

            // A balloon that does not close by itself stays until it is clicked or closed.
            _notifyIcon.ShowBalloonTip(balloon.AutoClose ? BalloonTimeoutMs : 0, Resources.ProductName, balloon.Message, icon);
        }

        private void SyncNow()
        {
            CallEngine(_directApi.SyncAllSyncJobs);
        }

        private void PauseOrResume()
        {
            if (_systemStatus is PausedByUser)
            {
                _eventService.Publish(new SyncResumedByUserEvent());
            }
            else
            {
                _eventService.Publish(new SyncPausedByUserEvent());
            }
        }

        /// <summary>
        /// An engine error that means lost connection or sign-in becomes the matching state
        /// event; the translator logs every error.
        /// </summary>
        private void CallEngine(Action call)
        {
            try
            {
                call();
            }
            catch (SyncEngineException e)
            {
                _exceptionTranslator.TranslateSyncEngineExceptionToStateOperation(e);
            }
        }

        private void OpenWebsite(string url)
        {
            if (!Open(url))
            {
                ShowBalloon(new NoActionBalloon(DashboardResources.FailToOpenWebsite));
            }
        }

        /// <summary>
        /// Opens a folder, address or file with the program the system has for it.
        /// </summary>
        private static bool Open(string target)
        {
            try
            {
                Process.Start(target);
                return true;
            }
            catch (Exception e)
            {
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                trace.Error("Unable to open {0}", target);
                trace.Except(e);
                trace.Exit();
                return false;
            }
        }
    }
}
