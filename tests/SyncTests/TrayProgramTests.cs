using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalvaRa.SQLite;
using SyncCommon.Settings;
using Xunit;

namespace SyncTests
{
    public class TrayProgramTests
    {
        private static readonly string TrayExe = TestHome.Program("MeldaRixSync", "MeldaRixSync.exe");

        [Fact]
        public void TheTrayProgramStartsItsEngineOnASignedInAccountAndSyncsTheJob()
        {
            using (var cloud = new SignedInCloud())
            {
                var jobPath = SetUpJob(cloud.Home, cloud.HomeFolderId);
                cloud.Wrapper().CreateFolderIfNecessary(cloud.HomeFolderId, "Reports");

                using (var tray = StartTray(cloud.Home))
                {
                    var synced = Wait.Until(() => Directory.Exists(Path.Combine(jobPath, "Reports")) || tray.HasExited, 60)
                        && Directory.Exists(Path.Combine(jobPath, "Reports"));
                    var exited = tray.HasExited;
                    Stop(tray);
                    Assert.True(synced, exited ? "The tray program ended with code " + tray.ExitCode : "Not synced in time");
                }
            }
        }

        /// <summary>
        /// The device registers at the program's first start; the wipe asked for it then is found
        /// at the next start, and the program finishes it through the engine.
        /// </summary>
        [Fact]
        public void TheTrayProgramFinishesAWipeAskedForItsDevice()
        {
            using (var cloud = new SignedInCloud())
            {
                var jobPath = SetUpJob(cloud.Home, cloud.HomeFolderId);
                using (var tray = StartTray(cloud.Home))
                {
                    var registered = Wait.Until(() => Settings.Device.IsRemoteWipeReady, 60);
                    Stop(tray);
                    Assert.True(registered, "The device was not registered");
                }

                // The last run found sync disabled; the account enables it again along with the wipe.
                Settings.SyncCapabilities.EnableSync = false;
                var deviceId = Settings.Device.ID;
                cloud.Store.RequestWipe(deviceId);
                using (var tray = StartTray(cloud.Home))
                {
                    // The settings are cleared after the cloud hears of the wipe.
                    var wiped = Wait.Until(() => cloud.Store.Device(deviceId).WipeDone != null && !Settings.User.IsConfigured, 60);
                    Stop(tray);
                    Assert.True(wiped, "The wipe was not finished");
                    Assert.False(Directory.Exists(jobPath));
                    Assert.False(Settings.User.IsConfigured);
                }
            }
        }

        /// <summary>
        /// Two devices of one user, each a tray program with its own HOME on one cloud store, both
        /// starting with an expired token that they refresh at once. Each change needs both sign-ins.
        /// </summary>
        [Fact]
        public void TwoDevicesOnOneStoreSeeEachOthersChangesAndStaySignedIn()
        {
            using (var cloud = new SignedInCloud())
            using (var otherHome = new TestHome())
            {
                var jobB = SignIn(cloud.Home, cloud);
                var jobA = SignIn(otherHome, cloud);
                using (var deviceA = StartTray(otherHome))
                using (var deviceB = StartTray(cloud.Home))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.Combine(jobA, "Plans"));
                        File.WriteAllText(Path.Combine(jobA, "Plans", "plan.txt"), "made on A");
                        Assert.True(Wait.Until(() => TestHome.ReadText(Path.Combine(jobB, "Plans", "plan.txt")) == "made on A", 60), "A's file did not reach B");

                        // B's monitor skips the writes of a download until it is done. B's upload
                        // then reaches A by ENS, well before A's failsafe sync (two minutes).
                        Thread.Sleep(2000);
                        File.WriteAllText(Path.Combine(jobB, "Plans", "plan.txt"), "changed on B");
                        Assert.True(Wait.Until(() => TestHome.ReadText(Path.Combine(jobA, "Plans", "plan.txt")) == "changed on B", 45), "B's change did not reach A");
                        Assert.False(deviceA.HasExited || deviceB.HasExited);
                    }
                    finally
                    {
                        Stop(deviceA);
                        Stop(deviceB);
                    }
                }
            }
        }

        /// <summary>
        /// The job's folder is named otherwise than the cloud's home folder ("Personal Folders"): the
        /// first sync finds it, the program starts itself again with its pid and ends, and the new
        /// one moves the folder at its start and syncs the job there.
        /// </summary>
        [Fact]
        public void TheTrayProgramStartsItselfAgainToMoveTheHomeFolderToItsNameInTheCloud()
        {
            using (var cloud = new SignedInCloud())
            {
                var oldPath = SetUpJob(cloud.Home, cloud.HomeFolderId);
                Settings.Folders.Personal = oldPath;
                var newPath = Path.Combine(Settings.Folders.RootLocation, "Personal Folders");
                using (var tray = StartTray(cloud.Home))
                {
                    var ended = tray.WaitForExit(60000);
                    Stop(tray);
                    Assert.True(ended, "The first program did not end");
                    // Under Mono every program's process is named mono: the new one is found by its command line.
                    var commandLine = "\0" + TrayExe + "\0/restart\0pid=" + tray.Id + "\0";
                    var id = Directory.EnumerateDirectories("/proc").Select(Path.GetFileName)
                        .FirstOrDefault(pid => TestHome.ReadText(Path.Combine("/proc", pid, "cmdline"))?.EndsWith(commandLine) == true);
                    Assert.True(id != null, "No program started with /restart pid=" + tray.Id);
                    using (var restarted = Process.GetProcessById(int.Parse(id)))
                    {
                        try
                        {
                            Assert.True(Wait.Until(() => Directory.Exists(newPath) && !Directory.Exists(oldPath), 60), "The folder was not moved");
                            File.WriteAllText(Path.Combine(newPath, "after.txt"), "made after the restart");
                            Assert.True(Wait.Until(() => cloud.Wrapper().GetDirectory(cloud.HomeFolderId, false, false).Any(e => e.FileName == "after.txt"), 60), "Not uploaded");
                        }
                        finally
                        {
                            // Not the test's child: Mono does not wait for its end, so its folder in /proc is watched.
                            restarted.Kill();
                            Wait.Until(() => !Directory.Exists(Path.Combine("/proc", id)), 10);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The account signed in on the device of home, as the README sets it up: the settings with
        /// an expired token, then one job of the home folder.
        /// </summary>
        private static string SignIn(TestHome home, SignedInCloud cloud)
        {
            Environment.SetEnvironmentVariable("HOME", home.Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home.AppData);
            Settings.User.UserId = cloud.Store.Account.UserId;
            Settings.User.AccountId = cloud.Store.Account.Id;
            Settings.User.Subdomain = "acme";
            Settings.User.Tld = "meldarix.test";
            Settings.User.Token = SignedInCloud.TokenJson(cloud.Store.IssueToken("acme"), DateTimeOffset.FromUnixTimeSeconds(0));
            return SetUpJob(home, cloud.HomeFolderId);
        }

        /// <summary>
        /// The account with one job, as the README sets it up: the settings and the engine's job
        /// list, read by the program from the same files.
        /// </summary>
        private static string SetUpJob(TestHome home, string folderId)
        {
            Settings.User.IsConfigured = true;
            Settings.Folders.RootLocation = Directory.CreateDirectory(Path.Combine(home.Root, "MeldaRix")).FullName;
            var jobPath = Path.Combine(Settings.Folders.RootLocation, "My Files");
            var engineFolder = Directory.CreateDirectory(Path.Combine(home.Root, "Library", "Application Support", "MeldaRix", "SyncEngine"));
            using (var db = new SQLiteDatabase(Path.Combine(engineFolder.FullName, "sfconfig.db")))
            {
                db.ExecuteNonQuery("CREATE TABLE [SyncJobs] ([Id] INTEGER UNIQUE ON CONFLICT REPLACE, [FolderId] TEXT, [LocalFolderPath] TEXT, [JobState] INTEGER, [FileName] TEXT, [FolderType] TEXT, [ProgenyEditDate] INTEGER)");
                db.ExecuteNonQuery("INSERT INTO SyncJobs (Id, FolderId, LocalFolderPath, FolderType) VALUES (1, @folder, @path, 'Personal')",
                    new DbParameter("folder", DbType.String, folderId), new DbParameter("path", DbType.String, jobPath));
            }

            return jobPath;
        }

        private static Process StartTray(TestHome home)
        {
            var start = home.StartInfo(TrayExe, string.Empty);
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home.AppData;
            start.EnvironmentVariables["MELDARIX_CLOUD"] = Environment.GetEnvironmentVariable("MELDARIX_CLOUD");
            return Process.Start(start);
        }

        private static void Stop(Process tray)
        {
            if (!tray.HasExited)
            {
                tray.Kill();
            }

            tray.WaitForExit(10000);
        }
    }
}
