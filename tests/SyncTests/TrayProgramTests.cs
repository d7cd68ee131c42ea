using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using JalvaRa.SQLite;
using SyncCommon.Settings;
using Xunit;

namespace SyncTests
{
    public class TrayProgramTests
    {
        private static readonly string TrayExe = TestHome.Program("014_ObrotroMeldaRixSyncMonitor", "MeldaRixSync.exe");

        [Fact]
        public void TheTrayProgramStartsItsEngineOnASignedInAccountAndSyncsTheJob()
        {
            using (var cloud = new SignedInCloud())
            {
                // The account with one job, as the README sets it up: the settings and the
                // engine's job list, read by the program from the same files.
                Settings.User.IsConfigured = true;
                Settings.Folders.RootLocation = Directory.CreateDirectory(Path.Combine(cloud.Home.Root, "MeldaRix")).FullName;
                var jobPath = Path.Combine(Settings.Folders.RootLocation, "My Files");
                var engineFolder = Directory.CreateDirectory(Path.Combine(cloud.Home.Root, "Library", "Application Support", "MeldaRix", "SyncEngine"));
                using (var db = new SQLiteDatabase(Path.Combine(engineFolder.FullName, "sfconfig.db")))
                {
                    db.ExecuteNonQuery("CREATE TABLE [SyncJobs] ([Id] INTEGER UNIQUE ON CONFLICT REPLACE, [FolderId] TEXT, [LocalFolderPath] TEXT, [JobState] INTEGER, [FileName] TEXT, [FolderType] TEXT, [ProgenyEditDate] INTEGER)");
                    db.ExecuteNonQuery("INSERT INTO SyncJobs (Id, FolderId, LocalFolderPath, FolderType) VALUES (1, @folder, @path, 'Personal')",
                        new DbParameter("folder", DbType.String, cloud.HomeFolderId), new DbParameter("path", DbType.String, jobPath));
                }

                cloud.Wrapper().CreateFolderIfNecessary(cloud.HomeFolderId, "Reports");

                var start = new ProcessStartInfo("mono", "\"" + TrayExe + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(TrayExe)
                };
                foreach (var variable in new[] { "HOME", "XDG_CONFIG_HOME", "MELDARIX_CLOUD" })
                {
                    start.EnvironmentVariables[variable] = Environment.GetEnvironmentVariable(variable);
                }

                start.EnvironmentVariables["TMPDIR"] = Path.Combine(cloud.Home.Root, "tmp");
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (var tray = Process.Start(start))
                {
                    var deadline = DateTime.UtcNow.AddSeconds(60);
                    while (!Directory.Exists(Path.Combine(jobPath, "Reports")) && !tray.HasExited && DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(200);
                    }

                    var synced = Directory.Exists(Path.Combine(jobPath, "Reports"));
                    var exited = tray.HasExited;
                    if (!exited)
                    {
                        tray.Kill();
                    }

                    tray.WaitForExit(10000);
                    Assert.True(synced, exited ? "The tray program ended with code " + tray.ExitCode : "Not synced in time");
                }
            }
        }
    }
}
