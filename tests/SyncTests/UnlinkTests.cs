using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using JalvaRa.SQLite;
using Xunit;

namespace SyncTests
{
    public class UnlinkTests
    {
        /// <summary>
        /// TestHome keeps values set under this key in a file, read back through
        /// RegistryValuesFile.
        /// </summary>
        private const string SyncKey = @"Software\Obrotro\MeldaRix\Sync";

        private static readonly string UnlinkExe = TestHome.Program("SyncUnlink", "SyncUnlink.exe");

        /// <summary>
        /// Builds a configured account: the root with Personal and .Database folders, the sync
        /// settings, and an engine database holding job 7 and one folder excluded from it. Returns
        /// the root.
        /// </summary>
        private static string SetUpAccount(TestHome home)
        {
            var root = Path.Combine(home.Root, "MeldaRix");
            Directory.CreateDirectory(Path.Combine(root, "Personal"));
            Directory.CreateDirectory(Path.Combine(root, ".Database"));
            home.SetRegistryValues(SyncKey, new Dictionary<string, object>
            {
                { "IsConfigured", 1 },
                { "SyncRootLocation", root },
                { "PersonalFolderRootLocation", Path.Combine(root, "Personal") },
                { "SharedFoldersRootLocation", Path.Combine(root, "Shared") },
                { "FavoriteFoldersRootLocation", Path.Combine(root, "Favorites") },
                { "ConfiguredSubdomain", "acme" },
                { "ConfiguredTLD", "meldarix.com" },
                { "ConfiguredUserName", "ann@acme.test" },
                { "DeviceId", "device-42" }
            });

            var engineFolder = Path.Combine(home.AppData, "MeldaRix", "SyncEngine");
            Directory.CreateDirectory(engineFolder);
            using (var db = new SQLiteDatabase(Path.Combine(engineFolder, "sfconfig.db")))
            {
                // Only Id, FolderId and LocalFolderPath get values; the rest of the columns stay
                // null.
                db.ExecuteNonQuery("CREATE TABLE [SyncJobs] ([Id] INTEGER UNIQUE ON CONFLICT REPLACE, [FolderId] TEXT, [LocalFolderPath] TEXT, [JobState] INTEGER, [FileName] TEXT, [FolderType] TEXT, [ProgenyEditDate] INTEGER)");
                db.ExecuteNonQuery("CREATE TABLE [ExcludedFolderIds] ([FolderId] TEXT, [JobId] INTEGER, PRIMARY KEY(FolderId,JobId))");
                db.ExecuteNonQuery("INSERT INTO SyncJobs (Id, FolderId, LocalFolderPath) VALUES (@id, @folder, @path)",
                    new DbParameter("id", DbType.Int32, 7), new DbParameter("folder", DbType.String, "fo-home"),
                    new DbParameter("path", DbType.String, Path.Combine(root, "Personal")));
                // JobId 7 ties the excluded folder to the job above, so both should appear in
                // accInfo.uai.
                db.ExecuteNonQuery("INSERT INTO ExcludedFolderIds (FolderId, JobId) VALUES (@folder, @id)",
                    new DbParameter("folder", DbType.String, "fo-skipped"), new DbParameter("id", DbType.Int32, 7));
            }

            return root;
        }

        [Fact]
        public void UnlinkSavesAccountInfoRemovesDatabasesAndSettingsButKeepsDeviceId()
        {
            using (var home = new TestHome())
            {
                var root = SetUpAccount(home);

                string output;
                // No arguments, so no prompt; exit code 0 means the unlink succeeded.
                Assert.Equal(0, home.Run(UnlinkExe, "", out output));

                var info = File.ReadAllText(Path.Combine(root, "accInfo.uai"));
                // The account is the subdomain joined to the TLD: "acme" and "meldarix.com" give
                // acme.meldarix.com.
                Assert.Contains("<Account>acme.meldarix.com</Account>", info);
                Assert.Contains("<FolderId>fo-home</FolderId>", info);
                Assert.Contains("<ExcludedFolders>fo-skipped</ExcludedFolders>", info);
                Assert.False(Directory.Exists(Path.Combine(root, ".Database")));
                Assert.False(Directory.Exists(Path.Combine(home.AppData, "MeldaRix", "SyncEngine")));

                var settings = File.ReadAllText(home.RegistryValuesFile(SyncKey));
                // DeviceId must survive the unlink even though the other settings such as
                // IsConfigured are removed.
                Assert.Contains("device-42", settings);
                Assert.DoesNotContain("IsConfigured", settings);

                // Single fails on zero or several logs, so exactly one run must have logged.
                var log = Directory.GetFiles(Path.Combine(home.Root, "tmp", "MeldaRix"), "SyncUnlink_*.log").Single();
                Assert.Contains("Unlink Process complete", File.ReadAllText(log));
            }
        }

        [Fact]
        public void UnlinkDoesNothingWhenSyncIsNotConfigured()
        {
            using (var home = new TestHome())
            {
                var root = SetUpAccount(home);
                // IsConfigured 0 alone must make the tool skip; even with /prompt it exits 0 and
                // leaves the account file, database and settings as they were.
                home.SetRegistryValues(SyncKey, new Dictionary<string, object> { { "IsConfigured", 0 }, { "SyncRootLocation", root } });

                string output;
                Assert.Equal(0, home.Run(UnlinkExe, "/prompt", out output));

                Assert.False(File.Exists(Path.Combine(root, "accInfo.uai")));
                Assert.True(File.Exists(Path.Combine(home.AppData, "MeldaRix", "SyncEngine", "sfconfig.db")));
                Assert.Contains("IsConfigured", File.ReadAllText(home.RegistryValuesFile(SyncKey)));
            }
        }
    }
}
