/*
 * Maps the current system status object to the tray icon and tooltip shown for it. The status is
 * matched by its type through TypeSwitch, and each case assigns a new IconContent to a local that
 * is then returned. Syncing, idle and paused states each get their own icon, while every other
 * listed case uses the warning icon and differs only in tooltip. A status no case matches falls to
 * a default with the normal icon and no tooltip.
 */
using System.Drawing;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
using SyncCommon.Utils.Classes;
using Obrotro.MeldaRixSync.Monitor.Properties;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;

namespace Obrotro.MeldaRixSync.Monitor.Utils
{
    public static class SystemStatusToResourceConverter
    {
        /// <summary>
        /// Several statuses share a tooltip: both authentication failures show
        /// NeedsCredentialsReset, an unrecoverable error and maintenance mode show UnknownError,
        /// and Migrating, MigrationFailure and DashboardDataInitializing show SoftwareUpdate.
        /// </summary>
        public static IconContent ConvertSystemStatusToIconContent(
            Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions.SystemStatus systemStatusObject)
        {
            // Assigned inside whichever case lambda runs.
            IconContent iconContent = null;

            // Unconfigured and Wiping both use the warning icon but show different tooltips,
            // TrayIconWarningLabel and TrayIconNoJobsLabel.
            TypeSwitch.Switch(systemStatusObject,
                TypeSwitch.Case<Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Syncing>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_sync,
                        ToolTipText = Resources.TrayIconSyncingLabel
                    }),
                TypeSwitch.Case<Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Idle>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_normal,
                        ToolTipText = Resources.TrayIconIdleLabel
                    }),
                TypeSwitch.Case<Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.PausedByUser>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_paused,
                        ToolTipText = Resources.TrayIconPausedJobsLabel
                    }),
                TypeSwitch.Case<Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Unconfigured>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.TrayIconWarningLabel
                    }),
                TypeSwitch.Case<MeldaRixUserAuthenticationFailing>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.NeedsCredentialsReset
                    }),
                TypeSwitch.Case<RestrictedZoneAuthenticationFailing>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.NeedsCredentialsReset
                    }),
                TypeSwitch.Case<NetworkFailing>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.NetworkUnavailable
                    }),
                TypeSwitch.Case<SyncUnrecoverableErrorState>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.UnknownError
                    }),
                TypeSwitch.Case<MeldaRixAccountInMaintenanceMode>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.UnknownError
                    }),
                TypeSwitch.Case<Migrating>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.SoftwareUpdate
                    }),
                TypeSwitch.Case<MigrationFailure>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.SoftwareUpdate
                    }),
                TypeSwitch.Case<Wiping>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.TrayIconNoJobsLabel
                    }),
                TypeSwitch.Case<SyncDisabledForMeldaRixAccount>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.SyncNotSupportedAdmin
                    }),
                TypeSwitch.Case<DashboardDataInitializing>(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_warning,
                        ToolTipText = Resources.SoftwareUpdate
                    }),
                TypeSwitch.Default(() =>
                    iconContent = new IconContent
                    {
                        Icon = Resources.meldarix_normal
                    }));

            // Each call builds a fresh IconContent, so a caller can change the result without
            // affecting later calls.
            return iconContent;
        }
    }

    /// <summary>
    /// Plain holder pairing a tray icon with its tooltip text; ToolTipText stays null in the
    /// default case.
    /// </summary>
    public class IconContent
    {
        public Icon Icon { get; set; }
        public string ToolTipText { get; set; }
    }
}
