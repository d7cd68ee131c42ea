/*
 * Reads sync jobs and their excluded folder ids from a SQLite configuration file under the user's
 * roaming application data folder. A missing file yields an empty list rather than an error. Each
 * job row triggers a second, parameterised query on the ExcludedFolderIds table keyed by the job's
 * Id. Every failure is logged and rethrown as a plain Exception, and the finally block closes the
 * shared ISqlite3Wrapper on every exit path, so it can be opened again on the next call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Obrotro.Sync.Unlink.Interfaces;
using Obrotro.Sync.Unlink.Models;
using log4net;
using JalvaRa.SQLite;

namespace Obrotro.Sync.Unlink.Wrappers
{
    internal class SyncJobDatabaseQuerier : ISyncJobDatabaseWrapper
    {
        private const string SelectJobsCommand = "SELECT * FROM SyncJobs";

        private const string ExcludedFolderQuery = "SELECT * FROM ExcludedFolderIds WHERE JobId = @JobId";

        private const string SyncJobDatabaseName = "sfconfig.db";

        private readonly ISqlite3Wrapper _sqlite3Wrapper;

        private readonly IFileSystemIoWrapper _fileSystemIoWrapper;

        private readonly ILog _logging;

        public SyncJobDatabaseQuerier(ISqlite3Wrapper sqlite3Wrapper, IFileSystemIoWrapper fileSystemIoWrapper,
            ILog logging)
        {
            _sqlite3Wrapper = sqlite3Wrapper;
            _fileSystemIoWrapper = fileSystemIoWrapper;
            _logging = logging;
        }

        public List<SyncJob> GetAllJobs()
        {
            var jobs = new List<SyncJob>();

            try
            {
                // The path is built from fixed folder names and the database file name, not from
                // configuration, so every call reads the same file.
                string dbFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MeldaRix", "SyncEngine", SyncJobDatabaseName);


                _logging.Info($"Database File: {dbFile}");

                if (!_fileSystemIoWrapper.DoesFileExist(dbFile))
                {
                    _logging.Info("Sync Job Database does not exists, just returning");
                    // The finally block still runs here, but no database was opened, so Close is
                    // skipped.
                    return jobs;
                }

                _logging.Info("Opening database file");
                _sqlite3Wrapper.OpenDatabase(dbFile);

                _logging.Info("Executing Select job command");
                var queryResults = _sqlite3Wrapper.ExecuteQuery(SelectJobsCommand);
                // Either no table or an empty SyncJobs table leaves the list empty, and it is
                // returned after the database is closed.
                if ((queryResults.Tables.Count > 0) && (queryResults.Tables[0].Rows.Count > 0))
                {
                    _logging.Info($"{queryResults.Tables[0].Rows.Count} Jobs returned");

                    foreach (DataRow row in queryResults.Tables[0].Rows)
                    {
                        var job = new SyncJob
                        {
                            FolderId = row["FolderId"].ToString(),
                            LocalFolderPath = row["LocalFolderPath"].ToString()
                        };

                        // The job is added before its exclusions are read; the same object is then
                        // filled in place by the loop below.
                        jobs.Add(job);

                        // Convert.ToUInt32 throws on a negative or non-numeric Id, which sends the
                        // whole call into the catch block and discards every job read so far.
                        var jobId = Convert.ToUInt32(row["Id"]);

                        _logging.Info($"Executing excluded folder query for job {jobId}");
                        var excludedFolders = _sqlite3Wrapper.ExecuteQuery(ExcludedFolderQuery,
                            new DbParameter("JobId", DbType.Int32, jobId));
                        if ((excludedFolders.Tables.Count > 0) && (excludedFolders.Tables[0].Rows.Count > 0))
                        {
                            foreach (DataRow folderRow in excludedFolders.Tables[0].Rows)
                            {
                                job.ExcludedFolderIds.Add(folderRow["FolderId"].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logging.Error("Error occurred while trying to retrieve jobs from database", ex);
                // Callers receive only the inner message text inside the new message; the full
                // exception is available only in the log written just above.
                throw new Exception($"Unable to retrieve jobs from database: {ex.Message}");
            }
            finally
            {
                // Runs after success, the early return and errors alike, closing the connection so
                // a later OpenDatabase starts from a released handle.
                if (_sqlite3Wrapper.IsDatabaseOpen)
                {
                    _sqlite3Wrapper.Close();
                }
            }


            return jobs;
        }
    }
}
