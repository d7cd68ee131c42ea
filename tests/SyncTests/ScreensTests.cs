using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalvaRa.API;
using JalvaRa.MacDefaults;
using JalvaRa.SyncEngine;
using Obrotro.MeldaRixSync.Config.UI;
using PreferencesUI.DataModel;
using PreferencesUI.ViewModel;
using SyncCommon.Settings;
using SyncEngineDirectAPI;
using Xunit;
using PreferencesResources = PreferencesUI.Properties.Resources;

namespace SyncTests
{
    public class ScreensTests
    {
        /// <summary>
        /// What the folder tree's check box does (CommonTreeControl.CheckBox_Click) once the
        /// node's IsChecked setter has taken the change; the setter itself first asks with a WPF
        /// message box, which does not run here.
        /// </summary>
        private static void Click(PreferencesViewModel model, TreeViewItemViewModel node, bool check, int level)
        {
            node.PreviousUICheckState = node.IsChecked;
            node.SetIsChecked(check, false, false, false);
            if (node.NodeFolderType == FolderType.Shared && check)
            {
                model.AddSubLevelJobFolder(node.FolderID, new JobFolderSizeInfo { SizeInBytes = node.SizeInBytes, BreadCrumbFolderIds = new List<string>() }, level);
            }

            model.RecalculateTotalSizeByChange(node);
            node.PropagateCheckValue(true, true);
        }

        private static TreeViewItemViewModel Node(PreferencesViewModel model, FolderType top, string name)
        {
            return model.TreeRoot.TopNodes.Single(n => n.NodeFolderType == top).Children.Single(n => n.ItemName == name);
        }

        private static string Upload(SignedInCloud cloud, string folderId, string name, int size)
        {
            cloud.Wrapper().SendFileSingleChunk(cloud.WriteLocalFile(name, Encoding.UTF8.GetBytes(new string('x', size))), name, folderId, (done, total) => { }, null, CancellationToken.None);
            return name;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }

            Assert.True(condition(), what);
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
                var team = cloud.Store.CreateSharedFolder("bob@acme.test", "Team");
                Upload(cloud, team, "t.txt", 1000);
                var old = cloud.Store.CreateSharedFolder("bob@acme.test", "Old");
                var policies = cloud.Store.CreateSharedFolder("bob@acme.test", "Policies");
                Upload(cloud, policies, "rules.txt", 5000);
                cloud.Store.ChangeAccount(account => account.FavoriteFolderIds.Add(plans));
                // The administrator's policy: the folder Policies syncs on every computer.
                DefaultsHelper.SaveStringValue(SfAppDomain.SfDesktop, "FolderIds", policies);

                using (var engine = new RunningEngine(cloud))
                {
                    // The account as set up before: its home folder without Photos, and the
                    // shared folder Old, which Bob has stopped sharing since.
                    var personal = Path.Combine(engine.RootLocation, "Personal Folders");
                    Settings.Folders.Personal = personal;
                    Settings.Folders.Shared = Path.Combine(engine.RootLocation, "Shared Folders");
                    Settings.Folders.Favorites = Path.Combine(engine.RootLocation, "Favorites");
                    var homeJob = engine.Api.AddSyncJob(new SyncJobModel { FolderId = cloud.HomeFolderId, FolderType = RootFolderType.Personal, LocalFolderPath = personal });
                    engine.Api.AddExcludedFolderForJob(homeJob.Id, photos, Path.Combine(personal, "Photos"));
                    var oldPath = Directory.CreateDirectory(Path.Combine(Settings.Folders.Shared, "Old")).FullName;
                    engine.Api.AddSyncJob(new SyncJobModel { FolderId = old, FolderType = RootFolderType.Shared, LocalFolderPath = oldPath });
                    cloud.Store.Unshare(old);

                    var model = new PreferencesViewModel(new ProgramCallback(), cloud.Authentication, cloud.Events, cloud.ClientProvider, engine.Api, false);
                    model.LoadAndInitializeAllData();

                    Assert.True(model.ModelInitialised, model.ErrorString);
                    Assert.Equal(new[] { "Personal Folders", "Shared Folders", "Favorites" }, model.TreeRoot.TopNodes.Select(n => n.ItemName));
                    Assert.True(Node(model, FolderType.Home, "Docs").IsChecked);
                    Assert.False(Node(model, FolderType.Home, "Photos").IsChecked);
                    Assert.Null(model.TreeRoot.TopNodes[0].IsChecked);
                    Assert.Equal(new[] { "Policies", "Team" }, model.TreeRoot.TopNodes[1].Children.Select(n => n.ItemName).OrderBy(n => n));
                    Assert.Equal("Bob Ray", Node(model, FolderType.Shared, "Team").Owner);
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
                    Assert.Equal(2000 + 5000 + 1000, model.SelectedFolderSizeInBytes);
                    Assert.True(model.ValidateFolderTree());
                    TreeChanges changes;
                    bool close;
                    Assert.True(model.GetAndValidateTreeChanges(out changes, out close));
                    model.ApplyChanges(changes);

                    var jobs = engine.Api.GetSyncJobs();
                    Assert.Equal(docs, jobs.Single(job => job.FolderId == cloud.HomeFolderId).GetAllExcludedFolders());
                    var teamJob = jobs.Single(job => job.FolderId == team);
                    Assert.Equal(Path.Combine(Settings.Folders.Shared, "Team"), teamJob.LocalFolderPath);
                    Assert.Contains(jobs, job => job.FolderId == policies && job.FolderType == RootFolderType.Shared);
                    WaitFor(() => File.Exists(Path.Combine(personal, "Photos", "p.jpg")), "Photos not synced");
                    WaitFor(() => File.Exists(Path.Combine(teamJob.LocalFolderPath, "t.txt")), "Team not synced");
                    WaitFor(() => File.Exists(Path.Combine(Settings.Folders.Shared, "Policies", "rules.txt")), "Policies not synced");
                }
            }
        }
    }
}
