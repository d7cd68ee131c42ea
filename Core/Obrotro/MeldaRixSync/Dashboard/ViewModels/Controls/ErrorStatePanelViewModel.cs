/*
 * Drives the dashboard's error panel by turning a system status into heading, detail and button
 * texts, alert and sign-in flags, and a command for the action button. The constructor builds the
 * wrapped action delegates, subscribes to three sync events, then fills the panel from the
 * transition manager's current top-level status. Later status-change events rerun the same
 * SetErrorPanelValues path, while the two authentication-failure events open password flows
 * directly without touching the panel values. A single PasswordConfigurationForm is created lazily
 * and shared by the restricted-zone event handler and the restricted-zone button action.
 */
namespace Obrotro.MeldaRixSync.Dashboard.ViewModels.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Windows.Input;

    using JalvaRa;
    using JalvaRa.Diagnostics;

    using Obrotro.MeldaRix.GarsaVan.Status.System.Services;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;
    using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication;

    using SyncEngineDirectAPI;

    using Utilities;
    using Utilities.Status;

    using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
    using Obrotro.MeldaRix.GarsaVan.Events.Models.Status;
    using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
    using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;

    using ViewModels.Abstractions;
    using Views.Dialogs.Password;

    /// <summary>
    /// This class deals with display of error state in the dashboard.
    /// </summary>
    public class ErrorStatePanelViewModel : WinFormsViewModelBase
    {
        #region Fields
        private string _errorActionButtonText = string.Empty;

        private string _errorHeadingText = string.Empty;

        private string _errorDetailText = string.Empty;

        /// <summary>
        /// SetErrorActionCommand replaces this only for the five status types it checks, so any
        /// other error status leaves the previously bound command in place.
        /// </summary>
        private ICommand _errorActionCommand;

        // Delegates used for handling events raised after the event triggered is captured
        private readonly Action _restartSync;

        /// <summary>
        /// Like the other action fields, this is built once in the constructor and called later by
        /// the button commands; it is not rebuilt for each status.
        /// </summary>
        private readonly Action _launchPasswordResetAction;

        private readonly Action _launchPasswordResetForRestrictedZoneAction;

        private readonly Action _launchPreferencesAction;

        private bool _showAlertIcon;

        private bool _signInVisible;

        /// <summary>
        /// Only used when the PasswordConfigurationForm is first created.
        /// </summary>
        private DirectAPI _directApi;
        
        /// <summary>
        /// Null until the first restricted-zone failure event or restricted-zone button press, and
        /// the same instance is reused after that.
        /// </summary>
        private PasswordConfigurationForm _passwordConfigurationForm;
        #endregion

        #region Properties

        public ICommand ErrorActionCommand
        {
            get
            {
                return _errorActionCommand;
            }
            set
            {
                if (_errorActionCommand != value)
                {
                    _errorActionCommand = value;
                    // Passes null instead of a property name; under the INotifyPropertyChanged
                    // convention this tells listeners that every property may have changed, so any
                    // setter in this class refreshes all bindings.
                    RaisePropertyChanged(null);
                }                
            }
        }

        public string ErrorActionButtonText
        {
            get
            {
                return _errorActionButtonText;
            }
            set
            {
                // A status that the converter does not know leaves the texts null.
                if (!string.Equals(_errorActionButtonText, value))
                {
                    _errorActionButtonText = value;
                    RaisePropertyChanged(null);
                }
            }
        }

        public string ErrorHeadingText
        {
            get
            {
                return _errorHeadingText;
            }
            set
            {
                // The static string.Equals is ordinal and treats two nulls as equal, so assigning
                // the same text, or null again, raises no notification.
                if (!string.Equals(_errorHeadingText, value))
                {
                    _errorHeadingText = value;
                    RaisePropertyChanged(null);
                }
            }
        }

        public string ErrorDetailText
        {
            get
            {
                return _errorDetailText;
            }
            set
            {
                if (!string.Equals(_errorDetailText, value))
                {
                    _errorDetailText = value;
                    RaisePropertyChanged(null);
                }
            }
        }

        public bool ShowAlertIcon
        {
            get
            {
                return _showAlertIcon;
            }
            set
            {
                if (_showAlertIcon != value)
                {
                    _showAlertIcon = value;
                    RaisePropertyChanged(null);
                }
            }
        }

        public bool SignInVisible
        {
            get
            {
                return _signInVisible;
            }
            set
            {
                if (_signInVisible != value)
                {
                    _signInVisible = value;
                    RaisePropertyChanged(null);
                }
            }
        }
        #endregion

        #region Constructor

        public ErrorStatePanelViewModel(
            SystemStatusTransitionManager systemStatusTransitionManager, 
            ISyncEventService eventService, 
            DirectAPI directApi) : base(systemStatusTransitionManager, eventService)
        {
            // Keep a reference on the Direct API as it will be passed down to the 
            // password configuration form
            _directApi = directApi;

            // The restart publish is wrapped like the other three actions, so every button target
            // passes through WrapActionInCurrentContext before a command can call it.
            _restartSync = WrapActionInCurrentContext(() => { _eventService.Publish(new RestartSyncClickedEvent()); });

            _launchPasswordResetAction = WrapActionInCurrentContext(LaunchPasswordReset);

            _launchPasswordResetForRestrictedZoneAction = WrapActionInCurrentContext(ConfigurePasswordsForAllZones);

            _launchPreferencesAction = WrapActionInCurrentContext(LaunchPreferences);

            // Subscribes before the first fill; the fill below reads the current status directly
            // instead of waiting for a status event.
            InitializeEventListening();

            // The four action fields are already assigned at this point, so a command built for
            // the current status has a delegate to call.
            SetErrorPanelValues(systemStatusTransitionManager.CurrentTopLevelSystemStatus);
        }
        #endregion

        #region Methods

        private void InitializeEventListening()
        {
            // Each handler is wrapped for its event type the same way as the button actions; only
            // the status-change handler updates the panel values.
            var eventHandlers = new List<ISyncEventHandler>
            {
                WrapActionInCurrentContext<SyncSystemStatusChangeEvent>(HandleSyncErrorEvent),
                WrapActionInCurrentContext<MeldaRixUserAuthenticationFailureEvent>(HandleMeldaRixUserAuthenticationFailureEvent),
                WrapActionInCurrentContext<RestrictedZoneAuthenticationFailureEvent>(HandleRestrictedZoneAuthenticationFailureEvent)
            };

            RegisterEventListeners(eventHandlers);
        }

        private void HandleSyncErrorEvent(SyncSystemStatusChangeEvent syncSystemStatusChangeEvent)
        {
            SystemStatus systemStatus = syncSystemStatusChangeEvent.SystemStatus;

            SetErrorPanelValues(systemStatus);
        }
      
        private void HandleMeldaRixUserAuthenticationFailureEvent(MeldaRixUserAuthenticationFailureEvent meldaRixUserAuthenticationFailureEvent)
        {
            // Exit sits in finally, so the trace is closed even if publishing the reset event
            // throws.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Opens the reset flow as soon as the event arrives, whether or not the panel's
                // button is showing.
                LaunchPasswordReset();
            }
            finally
            {
                functionTrace.Exit();
            }
        }

        private void LaunchPreferences()
        {
            _eventService.Publish(new DisplayPreferencesEvent());
        }

        private void LaunchPasswordReset()
        {
            _eventService.Publish(new DisplayPasswordResetEvent());
        }

        private void HandleRestrictedZoneAuthenticationFailureEvent(RestrictedZoneAuthenticationFailureEvent restrictedZoneAuthenticationFailureEvent)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string detail = restrictedZoneAuthenticationFailureEvent.SyncStateChangeDetails;

            try
            {
                // The Uri constructor throws on a null or malformed detail string; the catch below
                // logs it and swallows it, so this handler does not throw.
                Uri restrictedZoneUri = new Uri(detail);

                // Only the host name goes to the form; the scheme, port, path and query are
                // dropped.
                string url = restrictedZoneUri.Host;

                // This lazy creation is shared with ConfigurePasswordsForAllZones, so both paths
                // work with one form instance.
                if (_passwordConfigurationForm == null)
                {
                    _passwordConfigurationForm = new PasswordConfigurationForm( _eventService,_directApi);
                }

                _passwordConfigurationForm.HandleRZFailure(url);
            }
            catch (Exception exception)
            {
                // Logs the raw detail text and then the exception for anything thrown inside the
                // try; control then goes on to finally.
                functionTrace.Error(string.Format("Invalid Uri: {0}", detail));
                functionTrace.Except(exception);
            }
            finally
            {
                functionTrace.Exit();
            }
        }

        private void ConfigurePasswordsForAllZones()
        {
            // Below logic eventually leads to opening PasswordConfiguration dialog.

            if (_passwordConfigurationForm == null)
            {
                _passwordConfigurationForm = new PasswordConfigurationForm(_eventService, _directApi);
            }                   

            // Unlike the restricted-zone failure handler, this path parses no host and hands every
            // zone to the form.
            _passwordConfigurationForm.ConfigurePasswordsForAllZones();
        }

        private void SetErrorPanelValues(SystemStatus systemStatus)
        {
            // Non-error statuses are ignored, so when the system leaves an error state this class
            // does not clear the texts, flags or command.
            if (SystemStatusTransitionManager.IsSystemStatusErrorStatus(systemStatus))
            {
                SystemErrorStatus systemErrorStatus = (SystemErrorStatus)systemStatus;

                ErrorStateRepresentation errorState = SystemStatusToErrorStatePanelViewModelConverter.HandleErroredSystemState(systemErrorStatus);

                // When the converter returns null the five display values stay as they were, but
                // the command below is still updated.
                if (errorState != null)
                {
                    ErrorActionButtonText = errorState.ErrorActionButtonText;
                    ErrorDetailText = errorState.ErrorDetailText;
                    ErrorHeadingText = errorState.ErrorHeadingText;
                    ShowAlertIcon = errorState.ShowAlertIcon;
                    SignInVisible = errorState.SignInVisible;
                }

                SetErrorActionCommand(systemErrorStatus);
            }
        }

        private void SetErrorActionCommand(SystemErrorStatus systemStatus)
        {
            
            // Status types are checked with "is" in this order, so a type that matches an earlier
            // check takes that branch. Unrecoverable sync errors and maintenance mode share the
            // restart action, and any other type leaves the command unchanged.
            if (systemStatus is Unconfigured)
            {
                // The command parameter obj is ignored in every branch.
                ErrorActionCommand = new DelegateCommand(obj => _launchPreferencesAction());
            }
            else if (systemStatus is MeldaRixUserAuthenticationFailing)
            {
                ErrorActionCommand = new DelegateCommand(obj => _launchPasswordResetAction());
            }
            else if (systemStatus is RestrictedZoneAuthenticationFailing)
            {
                ErrorActionCommand = new DelegateCommand(obj => _launchPasswordResetForRestrictedZoneAction());
            }
            else if (systemStatus is SyncUnrecoverableErrorState)
            {
                ErrorActionCommand = new DelegateCommand(obj => _restartSync());
            }
            else if (systemStatus is MeldaRixAccountInMaintenanceMode)
            {
                ErrorActionCommand = new DelegateCommand(obj => _restartSync());
            }

        }
        #endregion
    }
}
