/*
 * Builds the dashboard error panel's display settings from a system error status. One static
 * method creates an ErrorStateRepresentation with default flags, then passes the status to
 * TypeSwitch.Switch with one Case per status type, and the matching case's lambda overwrites the
 * heading, detail and action-button text and the sign-in flag. The representation is a local
 * created on each call, so calls share no state. All texts come from Properties.Resources except
 * in the maintenance case.
 */
using System;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using SyncCommon.Utils.Classes;

namespace Obrotro.MeldaRixSync.Dashboard.Utilities.Status
{
    /// <summary>
    /// Maps each known system error state to the text and flags the dashboard's error panel shows.
    /// </summary>
    public class SystemStatusToErrorStatePanelViewModelConverter
    {
        /// <summary>
        /// Every case lambda captures the same local representation, so whatever a lambda sets
        /// lands on the object this method returns.
        /// </summary>
        public static ErrorStateRepresentation HandleErroredSystemState(SystemErrorStatus systemStatus)
        {
            // These are the defaults; a state that matches no case keeps them and leaves both text
            // fields unset.
            var representation = new ErrorStateRepresentation()
            {
                ErrorActionButtonText = string.Empty,
                ShowAlertIcon = true,
                SignInVisible = false,
                
            };

            // A new status type needs its own Case here to get any text; without one, its panel
            // keeps the defaults.
            TypeSwitch.Switch(systemStatus,
                 TypeSwitch.Case<DashboardDataInitializing>(() =>
                 {
                     representation.ErrorDetailText = Properties.Resources.Error_Text_Initializing;
                     representation.ErrorHeadingText = Properties.Resources.Error_Header_Initializing;
                     // Initializing is not an error, so it is the only case that hides the alert
                     // icon.
                     representation.ShowAlertIcon = false;
                 }),
                 TypeSwitch.Case<Unconfigured>(() =>
                 {
                     representation.ErrorActionButtonText = Properties.Resources.Error_Action_Configure;
                     representation.ErrorDetailText = Properties.Resources.Error_Text_NotConfigured;
                     representation.ErrorHeadingText = Properties.Resources.Error_Header_NotConfigured;
                     // Sign-in is shown here and in both authentication cases, the unrecoverable
                     // case and the maintenance case; every other case keeps the false default.
                     representation.SignInVisible = true;
                 }),
                 TypeSwitch.Case<Migrating>(() =>
                 {
                     // The heading is set to empty on purpose and no action text is given, so the
                     // detail text alone carries the message; MigrationFailure follows the same
                     // pattern.
                     representation.ErrorHeadingText = string.Empty;
                     // The resource receives Environment.NewLine as its first argument so it can
                     // break lines.
                     representation.ErrorDetailText = string.Format(Properties.Resources.Error_Text_Updating,
                         Environment.NewLine);
                 }),
                 TypeSwitch.Case<MigrationFailure>(() =>
                 {
                     representation.ErrorHeadingText = string.Empty;
                     // Like Migrating, the resource gets Environment.NewLine as its first argument
                     // to break lines.
                     representation.ErrorDetailText = string.Format(Properties.Resources.Error_Text_UpdateFailed,
                         Environment.NewLine);
                 }),
                 TypeSwitch.Case<MeldaRixUserAuthenticationFailing>(() =>
                 {
                     // Both authentication failures produce identical panels, with the sign-in
                     // action and password-reset texts; editing one case without the other makes
                     // them diverge.
                     representation.ErrorActionButtonText = Properties.Resources.Error_Action_SignIn;
                     representation.ErrorDetailText = Properties.Resources.Error_Text_PasswordReset;
                     representation.ErrorHeadingText = Properties.Resources.Error_Header_PasswordReset;
                     representation.SignInVisible = true;
                 }),
                 TypeSwitch.Case<RestrictedZoneAuthenticationFailing>(() =>
                 {
                     representation.ErrorActionButtonText = Properties.Resources.Error_Action_SignIn;
                     representation.ErrorDetailText = Properties.Resources.Error_Text_PasswordReset;
                     representation.ErrorHeadingText = Properties.Resources.Error_Header_PasswordReset;
                     representation.SignInVisible = true;
                 }),
                TypeSwitch.Case<SyncDisabledForMeldaRixAccount>(() =>
                {
                    // Disabled sync, network failure and wiping set only the two texts, so they
                    // keep the alert icon, empty action button and hidden sign-in.
                    representation.ErrorHeadingText = Properties.Resources.Error_Header_NotEnabled;
                    representation.ErrorDetailText = Properties.Resources.Error_Text_NotEnabled;
                }),
                TypeSwitch.Case<NetworkFailing>(() =>
                {
                     representation.ErrorDetailText = Properties.Resources.Error_Text_Network;
                     representation.ErrorHeadingText = Properties.Resources.Error_Header_Network;
                }),
                 TypeSwitch.Case<Wiping>(() =>
                {
                    representation.ErrorDetailText = Properties.Resources.Error_Text_WipePartial;
                    representation.ErrorHeadingText = Properties.Resources.Error_Header_WipePartial;
                }),
                 TypeSwitch.Case<SyncUnrecoverableErrorState>(() =>
                 {
                     // Unrecoverable errors and maintenance mode both offer the restart-sync
                     // action.
                     representation.ErrorActionButtonText = Properties.Resources.Error_Action_RestartSync;
                     representation.ErrorDetailText = Properties.Resources.Error_Text_Unrecoverable;
                     representation.ErrorHeadingText = Properties.Resources.Error_Header_Unrecoverable;
                     representation.SignInVisible = true;
                 }),
                 TypeSwitch.Case<MeldaRixAccountInMaintenanceMode>(() =>
                 {
                     representation.ErrorActionButtonText = Properties.Resources.Error_Action_RestartSync;
                     // This is the only case that shows text from the status itself instead of a
                     // resource.
                     representation.ErrorDetailText = systemStatus.StatusDetails;
                     // The heading reuses the WipePartial resource that Wiping also uses, so
                     // changing that resource changes both panels.
                     representation.ErrorHeadingText = Properties.Resources.Error_Header_WipePartial;
                     representation.SignInVisible = true;
                 })
                 );

            // The returned object holds whatever the chosen lambda set, since all lambdas have
            // finished once TypeSwitch.Switch returns.
            return representation;
        }
    }
}
