using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using JalvaRa.API;
using JalvaRa.MacDefaults;
using JalvaRa.SyncEngine;
using MeldaRix.Api.Client.LocalCloud;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Status;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Account;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Authentication;
using Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Errors.Network;
using Obrotro.MeldaRix.GarsaVan.Status.System.Utilities;
using Obrotro.MeldaRixSync.Config.UI;
using Obrotro.MeldaRixSync.Dashboard.ViewModels.Controls;
using Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Password;
using Obrotro.MeldaRixSync.PasswordConfig;
using PreferencesUI.DataModel;
using PreferencesUI.ViewModel;
using SyncCommon.Network;
using SyncCommon.Settings;
using SyncEngineDirectAPI;
using Xunit;
using DashboardResources = Obrotro.MeldaRixSync.Dashboard.Properties.Resources;
using PreferencesResources = PreferencesUI.Properties.Resources;

namespace SyncTests
{
    public class ScreensTests
    {
        /// <summary>
        /// The network is up for the error panel's status manager; only the test's events move it.
        /// </summary>
        private class PassingTest : IAvailabilityTest
        {
            public System.Threading.Tasks.Task<bool> CheckNetworkUp() => System.Threading.Tasks.Task.FromResult(true);

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// What the folder tree's check box does (CommonTreeControl.CheckBox_Click) once the
        /// node's IsChecked setter has taken the change; the setter itself first asks with a WPF
        /// message box, which does not run here.
        /// </summary>
        private static void Click(PreferencesViewModel model, TreeViewItemViewModel node, bool check, int level)
        {
            // The previous state is kept before the change, as the handler keeps it.
            node.PreviousUICheckState = node.IsChecked;
            node.SetIsChecked(check, false, false, false);
            if (node.NodeFolderType == FolderType.Shared && check)
            {
                // The level is that of the clicked node: the tests pass 1 for a child of a top
                // node and 0 for a top node.
                model.AddSubLevelJobFolder(node.FolderID, new JobFolderSizeInfo { SizeInBytes = node.SizeInBytes, BreadCrumbFolderIds = new List<string>() }, level);
            }

            // The size is recalculated from this node before the check spreads to the tree, in the
            // handler's order.
            model.RecalculateTotalSizeByChange(node);
            node.PropagateCheckValue(true, true);
        }

        private static TreeViewItemViewModel Node(PreferencesViewModel model, FolderType top, string name)
        {
            // Single fails the test when a name or a top folder type matches none or more than one
            // node.
            return model.TreeRoot.TopNodes.Single(n => n.NodeFolderType == top).Children.Single(n => n.ItemName == name);
        }

        private static string Upload(SignedInCloud cloud, string folderId, string name, int size)
        {
            // Each 'x' is one byte in UTF-8, so the file holds exactly size bytes; the expected
            // byte totals below depend on this.
            cloud.Wrapper().SendFileSingleChunk(cloud.WriteLocalFile(name, Encoding.UTF8.GetBytes(new string('x', size))), name, folderId, (done, total) => { }, null, CancellationToken.None);
            return name;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            Assert.True(Wait.Until(condition, 60), what);
        }

        [Fact]
        public void ThePreferencesModelLoadsTheAccountsFoldersAndAppliesAChangedSelectionAsJobsAndExclusions()
        {
            using (var cloud = new SignedInCloud())
            {
                var wrapper = cloud.Wrapper();
                var docs = wrapper.CreateFolderIfNecessary(cloud.HomeFolderId, "Docs");
                var photos = wrapper.CreateFolderIfNecessary(cloud.HomeFolderId, "Photos");
                var plans = wrapper.CreateFolderIfNecessary(cloud.HomeFolderId, "Plans");
                Upload(cloud, docs, "a.txt", 3000);
                Upload(cloud, photos, "p.jpg", 2000);
                // The shared folders belong to Bob, the account's other user, which is why Team
                // shows his full name as its owner.
                var team = cloud.Store.CreateSharedFolder("bob@acme.test", "Team");
                Upload(cloud, team, "t.txt", 1000);
                var old = cloud.Store.CreateSharedFolder("bob@acme.test", "Old");
                var policies = cloud.Store.CreateSharedFolder("bob@acme.test", "Policies");
                Upload(cloud, policies, "rules.txt", 5000);
                // Plans becomes a favorite; it holds no file, so it adds nothing to any selected
                // size.
                cloud.Store.ChangeAccount(account => account.FavoriteFolderIds.Add(plans));
                // The administrator's policy: the folder Policies syncs on every computer.
                DefaultsHelper.SaveStringValue(SfAppDomain.SfDesktop, "FolderIds", policies);

                using (var engine = new RunningEngine(cloud))
                {
                    // A set-up account with no shared job and no saved shared root yet: the load fills it in.
                    Settings.Folders.Shared = "";
                    // Only the effect on the saved shared root matters here; this first model is
                    // not used again.
                    new PreferencesViewModel(new ProgramCallback(), cloud.Authentication, cloud.Events, cloud.ClientProvider, engine.Api, false).LoadAndInitializeAllData();
                    Assert.False(string.IsNullOrEmpty(Settings.Folders.Shared));

                    // The account as set up before: its home folder without Photos, and the
                    // shared folder Old, which Bob has stopped sharing since.
                    var personal = Path.Combine(engine.RootLocation, "Personal Folders");
                    Settings.Folders.Personal = personal;
                    Settings.Folders.Shared = Path.Combine(engine.RootLocation, "Shared Folders");
                    Settings.Folders.Favorites = Path.Combine(engine.RootLocation, "Favorites");
                    var homeJob = engine.Api.AddSyncJob(new SyncJobModel { FolderId = cloud.HomeFolderId, FolderType = RootFolderType.Personal, LocalFolderPath = personal });
                    engine.Api.AddExcludedFolderForJob(homeJob.Id, photos, Path.Combine(personal, "Photos"));
                    // Old needs a local folder on disk, as its job points to it.
                    var oldPath = Directory.CreateDirectory(Path.Combine(Settings.Folders.Shared, "Old")).FullName;
                    engine.Api.AddSyncJob(new SyncJobModel { FolderId = old, FolderType = RootFolderType.Shared, LocalFolderPath = oldPath });
                    // The folder is unshared only after its job exists, which leaves a job for a
                    // folder the account no longer sees.
                    cloud.Store.Unshare(old);

                    // A new model, so the load sees the jobs and the exclusion made since the
                    // first one.
                    var model = new PreferencesViewModel(new ProgramCallback(), cloud.Authentication, cloud.Events, cloud.ClientProvider, engine.Api, false);
                    model.LoadAndInitializeAllData();

                    Assert.True(model.ModelInitialised, model.ErrorString);
                    Assert.Equal(new[] { "Personal Folders", "Shared Folders", "Favorites" }, model.TreeRoot.TopNodes.Select(n => n.ItemName));
                    Assert.True(Node(model, FolderType.Home, "Docs").IsChecked);
                    Assert.False(Node(model, FolderType.Home, "Photos").IsChecked);
                    // The personal top node is neither checked nor unchecked: Docs is checked and
                    // Photos is not.
                    Assert.Null(model.TreeRoot.TopNodes[0].IsChecked);
                    // Old is gone because it is no longer shared; the order is sorted because the
                    // test does not rely on the tree's order.
                    Assert.Equal(new[] { "Policies", "Team" }, model.TreeRoot.TopNodes[1].Children.Select(n => n.ItemName).OrderBy(n => n));
                    Assert.Equal("Bob Ray", Node(model, FolderType.Shared, "Team").Owner);
                    // 1000 is the size of t.txt, its only file.
                    Assert.Equal(1000, Node(model, FolderType.Shared, "Team").SizeInBytes);
                    Assert.False(Node(model, FolderType.Shared, "Team").IsChecked);
                    // Enforced: checked, and not to be unchecked.
                    Assert.True(Node(model, FolderType.Shared, "Policies").IsChecked);
                    Assert.False(Node(model, FolderType.Shared, "Policies").CheckBoxEnabled);
                    Assert.Equal("Plans", model.TreeRoot.TopNodes[2].Children.Single().ItemName);
                    // The folders that will sync: Docs and the enforced Policies.
                    Assert.Equal(3000 + 5000, model.SelectedFolderSizeInBytes);
                    // The stale job is removed at the load.
                    Assert.Equal(old, model.StaleSharedJobs.Single().FolderId);
                    Assert.DoesNotContain(engine.Api.GetSyncJobs(), job => job.FolderId == old);

                    Click(model, Node(model, FolderType.Home, "Docs"), false, 1);
                    Click(model, Node(model, FolderType.Home, "Photos"), true, 1);
                    Click(model, Node(model, FolderType.Shared, "Team"), true, 1);
                    // Docs' 3000 are dropped, Photos' 2000 and Team's 1000 are added, and
                    // Policies' 5000 stay: 2000 + 5000 + 1000 = 8000.
                    Assert.Equal(2000 + 5000 + 1000, model.SelectedFolderSizeInBytes);
                    Assert.True(model.ValidateFolderTree());
                    TreeChanges changes;
                    bool close;
                    Assert.True(model.GetAndValidateTreeChanges(out changes, out close));
                    model.ApplyChanges(changes);

                    var jobs = engine.Api.GetSyncJobs();
                    // After the change the home job excludes Docs, and Photos is synced again.
                    Assert.Equal(docs, jobs.Single(job => job.FolderId == cloud.HomeFolderId).GetAllExcludedFolders());
                    var teamJob = jobs.Single(job => job.FolderId == team);
                    Assert.Equal(Path.Combine(Settings.Folders.Shared, "Team"), teamJob.LocalFolderPath);
                    Assert.Contains(jobs, job => job.FolderId == policies && job.FolderType == RootFolderType.Shared);
                    // The files are brought down by the running engine after the change, so the
                    // test waits for them.
                    WaitFor(() => File.Exists(Path.Combine(personal, "Photos", "p.jpg")), "Photos not synced");
                    WaitFor(() => File.Exists(Path.Combine(teamJob.LocalFolderPath, "t.txt")), "Team not synced");
                    WaitFor(() => File.Exists(Path.Combine(Settings.Folders.Shared, "Policies", "rules.txt")), "Policies not synced");
                }
            }
        }

        [Fact]
        public void TheModelRefusesATreeWithNoFolderLeftChecked()
        {
            using (var cloud = new SignedInCloud())
            {
                cloud.Wrapper().CreateFolderIfNecessary(cloud.HomeFolderId, "Docs");
                // The folder picker of the setup: no jobs yet, the root chosen by the user.
                var model = new PreferencesViewModel(new ProgramCallback(), cloud.Authentication, cloud.Events, cloud.ClientProvider, null, true)
                {
                    SyncFolderRoot = Path.Combine(cloud.Home.Root, "MeldaRix")
                };
                model.LoadAndInitializeAllData();
                var home = model.TreeRoot.TopNodes.Single(n => n.NodeFolderType == FolderType.Home);
                // With no jobs yet, the home folder starts out checked.
                Assert.True(home.IsChecked);
                Assert.True(model.ValidateFolderTree());

                // Level 0, because the home node is a top node.
                Click(model, home, false, 0);

                Assert.False(model.ValidateFolderTree());
                // What the window then shows.
                Assert.Equal("Select at least one folder to sync.", PreferencesResources.PreferencesError_NoFolders);
            }
        }

        [Fact]
        public void AZoneThatRefusesTheEnginesRequestsAsksForItsPasswordAndSavingItResumesTheEngine()
        {
            using (var cloud = new SignedInCloud())
            {
                var vault = cloud.Store.CreateSharedFolder("bob@acme.test", "Vault");
                // The vault lies in a zone with its own credentials, so the engine's requests for
                // it are refused until the password is saved.
                cloud.Store.ChangeAccount(account => account.RestrictedZones.Add(new RestrictedZoneRecord { Host = "zone.acme.test", FolderId = vault, UserName = "ann", Password = "secret" }));
                // Events arrive on other threads; the blocking collection lets the test wait for
                // them in the order they were published.
                var published = new BlockingCollection<ISyncEvent>();
                cloud.Events.Subscribe(new List<Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces.ISyncEventHandler>
                {
                    new SyncEventHandler<RestrictedZoneAuthenticationFailureEvent>(published.Add),
                    new SyncEventHandler<MeldaRixRestrictedZoneAuthenticatedEvent>(published.Add),
                    new SyncEventHandler<RestrictedZoneAuthenticatedEvent>(published.Add),
                    new SyncEventHandler<UnpauseEngineNeededEvent>(published.Add)
                });

                using (var engine = new RunningEngine(cloud))
                {
                    // This job is what sends the engine's requests into the zone.
                    engine.Api.AddSyncJob(new SyncJobModel { FolderId = vault, FolderType = RootFolderType.Shared, LocalFolderPath = Path.Combine(engine.RootLocation, "Shared Folders", "Vault") });
                    ISyncEvent failure;
                    Assert.True(published.TryTake(out failure, TimeSpan.FromSeconds(60)), "no zone sign-in failure");
                    // The failure's details hold the zone's address; only its host is passed on to
                    // the form.
                    var zoneUri = new Uri(((RestrictedZoneAuthenticationFailureEvent)failure).SyncStateChangeDetails);
                    Assert.Equal("zone.acme.test", zoneUri.Host);

                    // What the tray form does with the failure, on its UI thread; the dialog's
                    // Save is pressed once it shows.
                    UiThread.Post(() => new PasswordConfigurationForm(cloud.Events, engine.Api).HandleRZFailure(zoneUri.Host));
                    PasswordSettings dialog = null;
                    // Only a visible dialog counts; dialog is set inside the condition so that it
                    // can be used after the wait.
                    WaitFor(() => (dialog = UiThread.Invoke(() => Application.OpenForms.OfType<PasswordSettings>().FirstOrDefault(f => f.Visible))) != null, "the dialog did not open");
                    // The dialog's first text must name the zone it asks about.
                    var shownFor = UiThread.Invoke(() => dialog.Controls[0].Controls[0].Text);
                    UiThread.Invoke(() => dialog.AcceptButton.PerformClick());
                    WaitFor(() => UiThread.Invoke(() => !dialog.Visible), "the dialog did not close");

                    Assert.Contains("zone.acme.test", shownFor);
                    var next = new List<ISyncEvent>();
                    ISyncEvent publishedEvent;
                    // More failures may still arrive before the saved password takes effect, so
                    // they are skipped; the loop ends at three other events or after a wait with
                    // nothing published.
                    while (next.Count < 3 && published.TryTake(out publishedEvent, TimeSpan.FromSeconds(10)))
                    {
                        if (!(publishedEvent is RestrictedZoneAuthenticationFailureEvent))
                        {
                            next.Add(publishedEvent);
                        }
                    }

                    Assert.Equal(new[] { typeof(MeldaRixRestrictedZoneAuthenticatedEvent), typeof(RestrictedZoneAuthenticatedEvent), typeof(UnpauseEngineNeededEvent) }, next.Select(e => e.GetType()));
                    // The authenticated event carries the zone's scheme and host, with no path.
                    Assert.Equal("https://zone.acme.test", ((RestrictedZoneAuthenticatedEvent)next[1]).SyncStateChangeDetails);
                }
            }
        }

        [Fact]
        public void TheErrorPanelShowsEachErrorStatusWithItsTextsAndAction()
        {
            // An event service of its own: the panel needs only the published statuses, not an
            // account.
            var events = SyncEventServiceFactory.Create();
            var published = new BlockingCollection<ISyncEvent>();
            events.Subscribe(new List<Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces.ISyncEventHandler>
            {
                new SyncEventHandler<DisplayPreferencesEvent>(published.Add),
                new SyncEventHandler<DisplayPasswordResetEvent>(published.Add),
                new SyncEventHandler<RestartSyncClickedEvent>(published.Add)
            });
            // The network always tests as up, so only the published statuses move the status
            // manager.
            using (var monitor = new AvailabilityMonitor(new PassingTest()))
            {
                var manager = SystemStatusTransitionManagerFactory.Create(events, monitor);
                // Made while the status is still Initializing, which the panel's converter does
                // not know.
                var panel = UiThread.Invoke(() => new ErrorStatePanelViewModel(manager, events, null));
                // Each status in turn, as the status manager announces it; then the panel's
                // button is pressed.
                var statuses = new SystemStatus[]
                {
                    new Unconfigured(), new MeldaRixUserAuthenticationFailing(), new NetworkFailing(),
                    new Idle(), new MeldaRixAccountInMaintenanceMode { StatusDetails = "Back at noon." }, new SyncUnrecoverableErrorState()
                };
                var expected = new[]
                {
                    DashboardResources.Error_Header_NotConfigured + "|" + DashboardResources.Error_Text_NotConfigured + "|" + DashboardResources.Error_Action_Configure + "|True|True",
                    DashboardResources.Error_Header_PasswordReset + "|" + DashboardResources.Error_Text_PasswordReset + "|" + DashboardResources.Error_Action_SignIn + "|True|True",
                    // No action of its own: the button keeps the one before.
                    DashboardResources.Error_Header_Network + "|" + DashboardResources.Error_Text_Network + "||False|True",
                    // Not an error: the panel stays as it was.
                    DashboardResources.Error_Header_Network + "|" + DashboardResources.Error_Text_Network + "||False|True",
                    DashboardResources.Error_Header_WipePartial + "|Back at noon.|" + DashboardResources.Error_Action_RestartSync + "|True|True",
                    DashboardResources.Error_Header_Unrecoverable + "|" + DashboardResources.Error_Text_Unrecoverable + "|" + DashboardResources.Error_Action_RestartSync + "|True|True"
                };
                // The five shown values joined by "|"; an empty action text gives "||" in the
                // expected strings.
                Func<string> shown = () => UiThread.Invoke(() => string.Join("|", panel.ErrorHeadingText, panel.ErrorDetailText, panel.ErrorActionButtonText, panel.SignInVisible, panel.ShowAlertIcon));
                for (var i = 0; i < statuses.Length; i++)
                {
                    events.Publish(new SyncSystemStatusChangeEvent { SystemStatus = statuses[i] });
                    // The panel updates on the UI thread some time after the publish, so the shown
                    // values are waited for.
                    WaitFor(() => shown() == expected[i], statuses[i].GetType().Name);
                    // A missing command is not run; each press that runs publishes one event.
                    UiThread.Invoke(() => panel.ErrorActionCommand?.Execute(null));
                }

                // Six presses give six events: preferences for Unconfigured, password reset three
                // times because Network and Idle keep the sign-in action, then restart sync twice.
                WaitFor(() => published.Count == 6, "the actions' events");
                Assert.Equal(new[]
                {
                    typeof(DisplayPreferencesEvent), typeof(DisplayPasswordResetEvent), typeof(DisplayPasswordResetEvent), typeof(DisplayPasswordResetEvent),
                    typeof(RestartSyncClickedEvent), typeof(RestartSyncClickedEvent)
                }, published.Select(e => e.GetType()));
            }
        }
    }
}
