/*
 * Tracks restricted-zone proxy hosts whose login failed and drives the password dialogs for them.
 * HandleRZFailure records a host in _zkProxyUriHostNeedingPassword and _firstTryLoginToRZ, and a
 * host that is not already pending opens a modal PasswordSettings dialog through
 * LaunchPasswordConfig. A host leaves both collections when its password is saved or when no sync
 * job uses it any more, and each such exit publishes authenticated and unpause events. After a
 * dialog pass, CheckOtherZones publishes a failure event for one remaining host, and removing a
 * zone's last job can resume the engine once nothing is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.Sync.Authentication;
using Obrotro.MeldaRixSync.PasswordConfig;
using JalvaRa.Diagnostics;
using SyncCommon.Events.Models.Actions;
using SyncEngineDirectAPI;

using Utilities;

namespace Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Password
{
    public class PasswordConfigurationForm
    {
        private ISyncEventService _eventService;
        private DirectAPI _directApi;
        private PasswordSettings _passwordSettings;

        /// <summary>
        /// Per host, this holds true on its first recorded failure and false on repeats until
        /// CleanRzData removes the entry, and the value is passed to the dialog as the
        /// first-attempt flag.
        /// </summary>
        private readonly Dictionary<string, bool> _firstTryLoginToRZ = new Dictionary<string, bool>();
        /// <summary>
        /// Hosts waiting for a password; a host stays here after the user cancels, so later
        /// failures for it do not reopen the dialog.
        /// </summary>
        private readonly HashSet<string> _zkProxyUriHostNeedingPassword = new HashSet<string>();

        public PasswordConfigurationForm(ISyncEventService eventService, DirectAPI directApi)
        {
            _eventService = eventService;
            _directApi = directApi;
           _eventService.Subscribe<LastJobInRestrictedZoneRemovedEvent>(InvokerOnUiThread.WrapActionInCurrentContext<LastJobInRestrictedZoneRemovedEvent>(HandleLastJobInRestrictedZoneRemovedEvent));
        }

        private void HandleLastJobInRestrictedZoneRemovedEvent(LastJobInRestrictedZoneRemovedEvent lastJobInRestrictedZoneRemovedEvent)
        {
            // A copy is iterated because CleanRzData removes from the live set.
            var zkProxyUriHostNeedingPasswordCopy = new HashSet<string>(_zkProxyUriHostNeedingPassword);
            // new Uri throws on a relative or malformed string, so the event must carry an
            // absolute URI, and only its host is compared.
            var restrictedZoneProxyUriHost = new Uri(lastJobInRestrictedZoneRemovedEvent.RestrictedZoneProxyUri).Host;

            foreach (var needingPassword in zkProxyUriHostNeedingPasswordCopy)
            {
                if (restrictedZoneProxyUriHost.Equals(needingPassword))
                {
                    CleanRzData(needingPassword);
                    break;
                }
            }
            // The engine resumes whenever nothing is pending, even if the removed zone was never
            // in the set.
            if (_zkProxyUriHostNeedingPassword.Count == 0)
            {
                ResumeFromRZFailureState(lastJobInRestrictedZoneRemovedEvent.RestrictedZoneProxyUri);
            }
        }

        public void HandleRZFailure(string RZProxyUriHost)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // This is computed before the Add below; true means the host was not yet pending,
                // which alone decides whether a dialog opens.
                var noRZCurrentlyConfigured = !_zkProxyUriHostNeedingPassword.Contains(RZProxyUriHost);

                // Collect ids of restricted zones that need password
                if (_firstTryLoginToRZ.ContainsKey(RZProxyUriHost) == false)
                {
                    _firstTryLoginToRZ.Add(RZProxyUriHost, true);
                }
                else
                {
                    _firstTryLoginToRZ[RZProxyUriHost] = false;
                }

                ft.Log($@"ZKProxyUri {RZProxyUriHost} is added into the list for PasswordConfig.");
                _zkProxyUriHostNeedingPassword.Add(RZProxyUriHost);

                // Dont launch multiple dialogs, pass through, the dialog will process zones in collection
                if (noRZCurrentlyConfigured)
                {
                    // The modal dialog blocks here, and CheckOtherZones runs only after it closes
                    // and the host has been cleaned or kept.
                    LaunchPasswordConfig(_firstTryLoginToRZ[RZProxyUriHost], RZProxyUriHost);
                    CheckOtherZones();
                }
                else
                {
                    ft.Log($@"PasswordConfig is not launched as user may have cancelled it for Zone: {RZProxyUriHost}");
                }
            }
            finally
            {
                ft.Exit();
            }
        }

        private void CheckOtherZones()
        {
            if (_zkProxyUriHostNeedingPassword.Count > 0)
            {
                // HashSet order is unspecified, so which pending host gets reported is not fixed;
                // the stored host is turned back into an https URI.
                _eventService.Publish(new RestrictedZoneAuthenticationFailureEvent(string.Format("https://{0}", _zkProxyUriHostNeedingPassword.First())));
            }
        }

        public bool ConfigureZonePassword(bool firstConfigurationAttempt, string zeroKnowledgeProxyUri)
        {
            // When a dialog is already visible it is focused and false is returned, which
            // LaunchPasswordConfig treats like a cancel for the new host.
            if (_passwordSettings != null && _passwordSettings.Visible)
            {
                _passwordSettings.Focus();
                return false;
            }
            else
            {
                _passwordSettings = new PasswordSettings(firstConfigurationAttempt, zeroKnowledgeProxyUri, _eventService);
            }
            // ShowDialog blocks until the form closes, and only DialogResult.OK counts as saved.
            return _passwordSettings.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        }

        public void ConfigurePasswordsForAllZones()
        {
            // Don't use the HashSet since we need to modify it in the calls to LaunchPasswordConfig
            foreach (var zkProxyUriHostNeedingPassword in new HashSet<string>(_zkProxyUriHostNeedingPassword))
            {
                // Each pending host gets the dialog as a first attempt, one after another,
                // whatever _firstTryLoginToRZ holds.
                LaunchPasswordConfig(true, zkProxyUriHostNeedingPassword);
            }
            CheckOtherZones();
        }
        private void LaunchPasswordConfig(bool firstTryLoginToRZ, string hZKProxyUriHost)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                var ZKProxyUri = string.Format("https://{0}", hZKProxyUriHost);
                if (!JobExistsForZone(hZKProxyUriHost))
                {
                    // JobExistsForZone has already dropped the host from both collections, so this
                    // removal finds nothing, since removing an absent key does nothing.
                    CleanRzData(hZKProxyUriHost);
                    ResumeFromRZFailureState(ZKProxyUri);
                    return;
                }
                else
                {
                    ft.Log($@"Launching PasswordConfig for Zone: {hZKProxyUriHost}");
                }

                // ConfigureZonePassword - Return: 
                // - True - Saved button is clicked
                // - False - Cancel button is clicked or closed
                if (ConfigureZonePassword(firstTryLoginToRZ, ZKProxyUri) || !JobExistsForZone(hZKProxyUriHost))
                {
                    // Reached when the user saved, or when the zone's last job disappeared while
                    // the dialog was open; a cancel while jobs remain leaves the host pending.
                    CleanRzData(hZKProxyUriHost);
                    ResumeFromRZFailureState(ZKProxyUri);
                }
            }
            finally
            {
                ft.Exit();
            }
        }

        private void CleanRzData(string ZKProxyUriHost)
        {
            _zkProxyUriHostNeedingPassword.Remove(ZKProxyUriHost);
            _firstTryLoginToRZ.Remove(ZKProxyUriHost);
        }

        private void ResumeFromRZFailureState(string zeroKnowledgeProxyUri)
        {
            _eventService.Publish(new RestrictedZoneAuthenticatedEvent(zeroKnowledgeProxyUri));
            _eventService.Publish(new UnpauseEngineNeededEvent());
        }

        private bool JobExistsForZone(string hZKProxyUriHost)
        {
            // If no job exists for the ZKP then remove it from the failure list and return false
            if (!_directApi.GetSyncJobs().Where(j => !j.ZkProxyUri.IsNullOrEmpty() && new Uri(j.ZkProxyUri).Host.Equals(hZKProxyUriHost)).Any())
            {
                // A job matches only when its non-empty ZkProxyUri parses to exactly this host
                // under case-sensitive string Equals.
                _zkProxyUriHostNeedingPassword.Remove(hZKProxyUriHost);
                _firstTryLoginToRZ.Remove(hZKProxyUriHost);
                return false;
            }
            return true;
        }
    }
}
