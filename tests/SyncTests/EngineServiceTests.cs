using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JalvaRa.API;
using JalvaRa.MacDefaults;
using JalvaRa.SyncEngine;
using MeldaRix.Api.Client.LocalCloud;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Nps;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Account;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Life;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities;
using SyncCommon.Settings;
using SyncEngineDirectAPI;
using Xunit;

namespace SyncTests
{
    public class EngineServiceTests
    {
        /// <summary>
        /// Polls the condition for up to 20 seconds unless told otherwise.
        /// </summary>
        private static bool Eventually(Func<bool> condition, int seconds = 20)
        {
            return Wait.Until(condition, seconds);
        }

        private static SyncJobModel AddHomeJob(RunningEngine engine, string folderName = "My Files")
        {
            return engine.Api.AddSyncJob(new SyncJobModel
            {
                FolderId = engine.Cloud.HomeFolderId,
                FolderType = RootFolderType.Personal,
                LocalFolderPath = Path.Combine(engine.RootLocation, folderName)
            });
        }

        /// <summary>
        /// The limit the engine's transfer queue works with.
        /// </summary>
        private static int TransferLimit(RunningEngine engine)
        {
            // Reads private fields by name. Renaming _transferQueue or maxConcurrentTransfers
            // makes this throw.
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            var queue = typeof(SyncEngineService).GetField("_transferQueue", Private).GetValue(engine.Engine.SyncEngineService);
            return (int)queue.GetType().GetField("maxConcurrentTransfers", Private).GetValue(queue);
        }

        [Fact]
        public void ThePollAppliesTheAccountsCapabilitiesAndStopsSyncWhileTheCloudDisablesIt()
        {
            using (var cloud = new SignedInCloud())
            {
                cloud.Store.ChangeAccount(account =>
                {
                    account.EnableSync = false;
                    account.EnableFileLocking = false;
                    account.MacCanaryMaxVersion = "3.1.0";
                    account.ConcurrentTransferLimit = 2;
                    // The engine polls at four times this: 45 s gives a RemoteChangePollInterval
                    // of 180 s.
                    account.EnsPollingIntervalSeconds = 45;
                });
                var disabled = new ManualResetEventSlim();
                cloud.Events.Subscribe(new SyncEventHandler<SyncDisabledForMeldaRixAccountEvent>(e => disabled.Set()));
                using (var engine = new RunningEngine(cloud))
                {
                    // The first job configures sync, which makes the manager poll at once. Its folder
                    // has the cloud's name, as a sign-in makes it.
                    var job = AddHomeJob(engine, "Personal Folders");

                    Assert.True(disabled.Wait(TimeSpan.FromSeconds(20)));
                    Assert.True(Eventually(() => Settings.SyncCapabilities.RemoteChangePollInterval == TimeSpan.FromSeconds(45 * 4)));
                    Assert.False(Settings.SyncCapabilities.EnableSync);
                    Assert.False(Settings.SyncCapabilities.EnableFileLocking);
                    // The account change never touched this, so it keeps its default.
                    Assert.True(Settings.SyncCapabilities.EnableAutoUpdate);
                    Assert.Equal("3.1.0", Settings.SyncCapabilities.CanaryMaxVersion);
                    // The cloud's limit of 2 replaces the engine's own.
                    Assert.Equal(2, TransferLimit(engine));
                    // While the cloud disables sync, running a job fails with JobStopSyncingIsOn
                    // rather than being queued.
                    var stopped = Assert.Throws<SyncEngineException>(() => engine.Api.RunSyncJob((int)job.Id));
                    Assert.Equal((uint)SfResult.JobStopSyncingIsOn, stopped.Error);
                }

                // The account enables sync again; the next start begins with what the last run stored.
                cloud.Store.ChangeAccount(account => account.EnableSync = true);
                var enabled = new ManualResetEventSlim();
                cloud.Events.Subscribe(new SyncEventHandler<SyncEnabledForMeldaRixAccountEvent>(e => enabled.Set()));
                // The file is written while no engine runs, in the folder the first run's job
                // uses. Only the restored job's first pass can upload it.
                File.WriteAllText(Path.Combine(cloud.Home.Root, "MeldaRix", "Personal Folders", "notes.txt"), "notes");
                using (var engine = new RunningEngine(cloud))
                {
                    Assert.True(enabled.Wait(TimeSpan.FromSeconds(20)));
                    // Allows 60 s because the wait covers a whole start, a pass and an upload.
                    Assert.True(Eventually(() => cloud.Wrapper().GetDirectory(cloud.HomeFolderId, false, false).Any(e => e.FileName == "notes.txt"), 60));
                }
            }
        }

        [Fact]
        public void APollThatCannotReachTheCloudKeepsTheCapabilitiesItHadAndAppliesTheSelectiveSyncPolicy()
        {
            using (var cloud = new SignedInCloud())
            {
                cloud.Store.ChangeAccount(account =>
                {
                    account.EnableSync = false;
                    account.ConcurrentTransferLimit = 2;
                });
                // What an earlier poll stored, and the administrator's policy.
                Settings.SyncCapabilities.EnableFileLocking = true;
                Settings.SyncCapabilities.CanaryMaxVersion = "2.0";
                // The policy forbids selective sync, so the job's exclusion must be dropped.
                DefaultsHelper.SaveBooleanValue(SfAppDomain.SfDesktop, "PreventSelectiveSync", true);
                using (var engine = new RunningEngine(cloud))
                {
                    var jobPath = Path.Combine(engine.RootLocation, "My Files");
                    Settings.Folders.Personal = jobPath;
                    var job = new SyncJobModel { FolderId = cloud.HomeFolderId, FolderType = RootFolderType.Personal, LocalFolderPath = jobPath };
                    job.AddAnExcludedFolder("fo-excluded");
                    // Pointing the local cloud at a missing folder makes the capabilities call
                    // fail. It must be set before AddSyncJob, whose configuration starts the poll.
                    Environment.SetEnvironmentVariable(CloudStore.FolderVariable, Path.Combine(cloud.Home.Root, "unreachable"));
                    job = engine.Api.AddSyncJob(job);

                    // The policy is applied after the capabilities were asked for, so by then that call has failed.
                    Assert.True(Eventually(() => !engine.Api.GetSyncJobs().Single().IsFolderExcluded("fo-excluded")));
                    // The failed poll leaves the stored capabilities as they were, even though the
                    // account disables sync.
                    Assert.True(Settings.SyncCapabilities.EnableSync);
                    Assert.True(Settings.SyncCapabilities.EnableFileLocking);
                    Assert.Equal("2.0", Settings.SyncCapabilities.CanaryMaxVersion);
                    // The cloud's limit of 2 was never read, so the engine keeps the app's
                    // default.
                    Assert.Equal(AppSettings.Options.MaxConcurrentTransfers, TransferLimit(engine));
                    // This does not throw, because EnableSync stayed true.
                    engine.Api.RunSyncJob((int)job.Id);
                    // The variable is process-wide. It is put back before the engine is disposed.
                    Environment.SetEnvironmentVariable(CloudStore.FolderVariable, cloud.Store.Folder);
                }
            }
        }

        /// <summary>
        /// The engine as the tray program handles a wipe: on the Wiping status it asks the engine
        /// to finish the wipe, and asks again while that fails.
        /// </summary>
        [Fact]
        public void AWipeAskedForTheDeviceIsFoundByThePollTheFoldersGoAndTheCloudHearsOfItOnceItAnswers()
        {
            using (var cloud = new SignedInCloud())
            {
                using (var engine = new RunningEngine(cloud))
                {
                    AddHomeJob(engine);
                    File.WriteAllText(Path.Combine(engine.RootLocation, "My Files", "notes.txt"), "private");
                    // A wipe is only acted on once the device reports itself ready for one.
                    Assert.True(Eventually(() => Settings.Device.IsRemoteWipeReady));
                }

                // Requested between runs, so that the next start's poll is the one that finds it.
                cloud.Store.RequestWipe(Settings.Device.ID);
                var wiping = new ManualResetEventSlim();
                cloud.Events.Subscribe(new SyncEventHandler<SyncRemoteWipingEvent>(e => wiping.Set()));
                using (var engine = new RunningEngine(cloud))
                {
                    // The restored job configures sync: the manager polls and checks for a wipe.
                    Assert.True(wiping.Wait(TimeSpan.FromSeconds(20)));

                    // With the cloud out of reach, the local part of the wipe still happens. The
                    // report fails, and the token is kept so that a retry can send it.
                    Environment.SetEnvironmentVariable(CloudStore.FolderVariable, Path.Combine(cloud.Home.Root, "unreachable"));
                    Assert.False(engine.Api.FinishRemoteWipe());
                    Assert.False(Directory.Exists(Path.Combine(engine.RootLocation, "My Files")));
                    Assert.NotNull(Settings.Device.WipeToken);

                    Environment.SetEnvironmentVariable(CloudStore.FolderVariable, cloud.Store.Folder);
                    Assert.NotNull(cloud.Store.Device(Settings.Device.ID).WipeToken);
                    // The retry clears the token on both sides and leaves the user unconfigured.
                    Assert.True(engine.Api.FinishRemoteWipe());
                    var device = cloud.Store.Device(Settings.Device.ID);
                    Assert.Null(device.WipeToken);
                    Assert.NotNull(device.WipeDone);
                    Assert.True(Settings.Device.IsRemoteWiped);
                    Assert.False(Settings.User.IsConfigured);
                }
            }
        }

        /// <summary>
        /// The home folder's new name was found by an earlier run (the settings the migration
        /// checker writes); each start moves what still has the old name, phase by phase.
        /// </summary>
        [Fact]
        public void TheStartMovesTheOldRootFolderToItsNewNameEverywhereOnceNothingStandsInTheWay()
        {
            using (var cloud = new SignedInCloud())
            {
                var root = Path.Combine(cloud.Home.Root, "MeldaRix");
                var oldPath = Path.Combine(root, "Personal");
                var newPath = Path.Combine(root, "My Files");
                var configDatabase = Path.Combine(cloud.Home.Root, "Library", "Application Support", "MeldaRix", "SyncEngine", "sfconfig.db");
                var primeDatabase = Path.Combine(root, ".Database", ".syncdb");
                // The old path is stored as the personal folder, so the migration has something to
                // move.
                Settings.Folders.Personal = oldPath;
                using (var engine = new RunningEngine(cloud))
                {
                    engine.Api.AddSyncJob(new SyncJobModel { FolderId = cloud.HomeFolderId, FolderType = RootFolderType.Personal, LocalFolderPath = oldPath });
                    File.WriteAllText(Path.Combine(oldPath, "notes.txt"), "notes");
                    // Waiting for a synced file makes sure both databases hold rows that carry the
                    // old path.
                    Assert.True(Eventually(() => engine.Api.Dashboard.RecentFiles.Get(10).Any()));
                    // The check-out adds a CICO row, which the migration must also rewrite.
                    engine.Api.CheckOutFile(Path.Combine(oldPath, "notes.txt"));
                }

                Settings.Migration.Needed = true;
                Settings.Migration.LocalPersonalFolderName = "Personal";
                Settings.Migration.RemotePersonalFolderName = "My Files";
                // A file at the new path blocks the move. The phase aborts and Needed stays true,
                // so the next start tries again.
                File.WriteAllText(newPath, "in the way");
                using (var engine = new RunningEngine(cloud))
                {
                    Assert.Equal(MigrationPhase.AbortedFolderMigrationFailed, Settings.Migration.Phase);
                    Assert.True(Settings.Migration.Needed);
                    Assert.Equal(oldPath, engine.Api.GetSyncJobs().Single().LocalFolderPath);
                }

                File.Delete(newPath);
                using (var engine = new RunningEngine(cloud))
                {
                    Assert.Equal(MigrationPhase.Succeed, Settings.Migration.Phase);
                    Assert.False(Settings.Migration.Needed);
                    Assert.False(Directory.Exists(oldPath));
                    Assert.Equal("notes", File.ReadAllText(Path.Combine(newPath, "notes.txt")));
                    Assert.Equal(newPath, Settings.Folders.Personal);
                    Assert.Equal(newPath, engine.Api.GetSyncJobs().Single().LocalFolderPath);
                    // Every store that held the old path must now hold the new one: the settings,
                    // the job, the config database and each prime database table.
                    Assert.Equal(newPath, EngineTests.Scalar(configDatabase, "select LocalFolderPath from SyncJobs"));
                    Assert.Equal(newPath, EngineTests.Scalar(primeDatabase, "select FileName from PrimeFolders where ParentUniqueId is null"));
                    Assert.Equal(Path.Combine(newPath, "notes.txt"), EngineTests.Scalar(primeDatabase, "select FilePath from Files"));
                    Assert.Equal(Path.Combine(newPath, "notes.txt"), EngineTests.Scalar(primeDatabase, "select FilePath from CICO"));
                }
            }
        }

        [Fact]
        public void TheDashboardFillsAsAJobSyncsAndKeepsItsFilesAcrossARestart()
        {
            using (var cloud = new SignedInCloud())
            {
                var jobPath = Path.Combine(cloud.Home.Root, "MeldaRix", "My Files");
                var notes = Path.Combine(jobPath, "notes.txt");
                // The name is 180 'n' plus ".txt", 184 characters, which the engine rejects as
                // TargetFileNameTooLong.
                var tooLong = Path.Combine(jobPath, new string('n', 180) + ".txt");
                using (var engine = new RunningEngine(cloud))
                {
                    AddHomeJob(engine);
                    File.WriteAllText(notes, "notes");
                    File.WriteAllText(tooLong, "never sent");
                    Assert.True(Eventually(() => engine.Api.Dashboard.RecentFiles.Get(10).Any(f => f.LocalPath == notes)));
                    Assert.True(Eventually(() => engine.Api.Dashboard.ErrorFiles.Get(10).Any(f => f.LocalPath == tooLong)));
                    // Only the long name errs, so Single holds.
                    Assert.Equal(FileErrorCode.TargetFileNameTooLong, engine.Api.Dashboard.ErrorFiles.Get(10).Single().ErrorCode);
                    Assert.True(Eventually(() => engine.Api.Dashboard.Progress.GetLastSyncedAt() != null));
                    engine.Api.CheckOutFile(notes);
                    Assert.True(engine.Api.Dashboard.CICO.GetMyCheckedOutFiles(10).Single(f => f.LocalPath == notes).CheckedOutBySelf);
                }

                // Started out of the cloud's reach, so that no sync pass changes what was loaded.
                // Errored files are not kept: the start clears them (PrepareDatabases) and the
                // next pass finds them again.
                Environment.SetEnvironmentVariable(CloudStore.FolderVariable, Path.Combine(cloud.Home.Root, "unreachable"));

                using (var engine = new RunningEngine(cloud))
                {
                    var dashboard = engine.Api.Dashboard;
                    // Nothing synced in this run, so these entries were loaded from what the last
                    // run stored.
                    Assert.Equal(notes, dashboard.RecentFiles.Get(10).Single().LocalPath);
                    Assert.Equal(notes, dashboard.CICO.GetMyCheckedOutFiles(10).Single().LocalPath);
                    Environment.SetEnvironmentVariable(CloudStore.FolderVariable, cloud.Store.Folder);
                }
            }
        }

        [Fact]
        public void ASurveyTheCloudOffersIsAnnouncedAndItsAnswerAndTheOptOutAreKeptAndToldToTheCloud()
        {
            using (var cloud = new SignedInCloud())
            {
                const string Survey = "https://survey.meldarix.test/nps/7";
                cloud.Store.ChangeAccount(account => account.NpsSurveyUrl = Survey);
                var announced = new BlockingCollection<string>();
                var withdrawn = new ManualResetEventSlim();
                using (var engine = new RunningEngine(cloud))
                {
                    // Subscribed once the engine is made and started, as the tray form does.
                    cloud.Events.Subscribe(new SyncEventHandler<NpsSurveyAvailableEvent>(e => announced.Add(e.SurveyUrl)));
                    cloud.Events.Subscribe(new SyncEventHandler<NpsSurveyNotAvailableEvent>(e => withdrawn.Set()));
                    string url;
                    Assert.True(announced.TryTake(out url, TimeSpan.FromSeconds(20)));
                    Assert.Equal(Survey, url);

                    // Completing the survey withdraws it and records that it was taken, both
                    // locally and on the cloud.
                    engine.Api.NotifySurveyCompleted();
                    Assert.True(withdrawn.Wait(TimeSpan.FromSeconds(10)));
                    Assert.NotNull(Settings.Survey.LastTaken);
                    Assert.Equal(Survey, cloud.Store.Account.NpsSurveyTaken);

                    // The opt-out is kept locally and told to the cloud at once.
                    engine.Api.NotifySurveyOptedOut();
                    Assert.True(Settings.Survey.OptOut);
                    Assert.True(cloud.Store.Account.NpsOptOut);
                }
            }
        }
    }
}
