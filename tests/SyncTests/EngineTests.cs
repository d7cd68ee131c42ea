using System.Data.SQLite;
using System.IO;
using System.Linq;
using JalvaRa.API;
using SyncEngineDirectAPI;
using Xunit;

namespace SyncTests
{
    public class EngineTests
    {
        /// <summary>
        /// This is the engine's config database under the test home, the same path the migration
        /// test reads.
        /// </summary>
        private static string ConfigDatabase(TestHome home)
        {
            return Path.Combine(home.Root, "Library", "Application Support", "MeldaRix", "SyncEngine", "sfconfig.db");
        }

        /// <summary>
        /// Opens a new connection for each query and returns the first column of the first row, or
        /// null if there is no row.
        /// </summary>
        internal static object Scalar(string database, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + database))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void TheEngineStartsTakesAJobKeepsItsExclusionsAndStops()
        {
            using (var cloud = new SignedInCloud())
            {
                var jobPath = Path.Combine(cloud.Home.Root, "MeldaRix", "Personal Folders");
                SyncJobModel job;
                using (var engine = new RunningEngine(cloud))
                {
                    job = engine.Api.AddSyncJob(new SyncJobModel { FolderId = cloud.HomeFolderId, FolderType = RootFolderType.Personal, LocalFolderPath = jobPath });

                    Assert.Equal(jobPath, engine.Api.GetSyncJobs().Single().LocalFolderPath);
                    Assert.Equal(cloud.HomeFolderId, Scalar(ConfigDatabase(cloud.Home), "select FolderId from SyncJobs"));

                    engine.Api.AddExcludedFolderForJob(job.Id, "fo-excluded", Path.Combine(jobPath, "Old"));
                    Assert.Equal("fo-excluded", Scalar(ConfigDatabase(cloud.Home), "select FolderId from ExcludedFolderIds"));
                    engine.Api.RemoveExcludedFolderForJob(job.Id, "fo-excluded", Path.Combine(jobPath, "Old"));
                    // SQLite's count comes back as a 64-bit integer, hence 0L.
                    Assert.Equal(0L, Scalar(ConfigDatabase(cloud.Home), "select count(*) from ExcludedFolderIds"));
                }

                var primeDatabase = Path.Combine(cloud.Home.Root, "MeldaRix", ".Database", ".syncdb");
                // The prime database is written under the local root and outlives the engine. Its
                // root row carries the home folder's ID.
                Assert.Equal(cloud.HomeFolderId, Scalar(primeDatabase, "select Id from PrimeFolders where ParentUniqueId is null"));
            }
        }
    }
}
