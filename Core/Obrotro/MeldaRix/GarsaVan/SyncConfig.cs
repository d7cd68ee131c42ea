/*
 * Stores sync job settings in a SQLite file and reads them back as SyncJob objects. The
 * constructor picks the file, creates its folder and builds or upgrades the schema. The schema has
 * a SyncJobs table keyed by Id and an ExcludedFolderIds table that links folder ids to a JobId.
 * Reads go through GetAllJobs and the indexer getter, which load a job row and then its excluded
 * folders, and writes go through the indexer setter and DeleteJob. Every query opens the shared
 * connection on demand, and Dispose closes it.
 */
using Obrotro.MeldaRix.GarsaVan.OS;
using JalvaRa.API;
using JalvaRa.Diagnostics;
using JalvaRa.SQLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class SyncConfig : IDisposable
    {
        private bool _disposed;

        private SQLiteDatabase _sqldb;

        private readonly string _databaseFilename;

        private const string ExcludedFolderQuery = "SELECT * FROM ExcludedFolderIds WHERE JobId = @JobId";
        /// <summary>
        /// Ends in a semicolon so UpdateOrInsertJob can put it in front of the REPLACE statement
        /// and send both as one command.
        /// </summary>
        private const string DeleteExcludedFolderQuery = "DELETE FROM ExcludedFolderIds WHERE JobId = @jobId;";

        public void Dispose()
        {
            Dispose(true);
            //GC needs to be suppressed if using destructor
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the connection whether it is called from Dispose or from the finalizer, since
        /// disposing is not consulted. The _disposed flag makes any later call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            CloseDatabase();

            _disposed = true;
        }

        ~SyncConfig()
        {
            Dispose(false);
        }

        /// <summary>
        /// A null or empty dbFileName selects the default file in the application's config folder
        /// under MeldaRix/SyncEngine. That folder is created even when a custom path is given. The
        /// schema is ready once this returns.
        /// </summary>
        public SyncConfig(string dbFileName = null)
        {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(),
                                            FunctionTraceLevel.Debug);

            var sfDirectory = Path.Combine(AppEnvironmentFactory.Create().GetApplicationConfigPath(), "MeldaRix", "SyncEngine");

            var sfDirectoryInfo = new DirectoryInfo(sfDirectory);
            if (!sfDirectoryInfo.Exists)
            {
                sfDirectoryInfo.Create();
            }
            
            _databaseFilename = string.IsNullOrEmpty(dbFileName) ? Path.Combine(sfDirectory, Globals.SFConfigFilename) : dbFileName;
            trace.Log(string.Format("Database file sfconfig.db full name: {0}" , _databaseFilename));

            CreateOrOpenDatabase();
            trace.Exit();
        }

        public List<SyncJob> GetAllJobs()
        {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(),
                                            FunctionTraceLevel.Debug2);

            List<SyncJob> jobs = new List<SyncJob>();
            try
            {
                // One extra query per job loads its excluded folder ids, so N jobs cost N + 1
                // queries.
                var result = ExecuteQuery("SELECT * FROM SyncJobs");
                if(result.Tables.Count > 0 && result.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow row in result.Tables[0].Rows)
                    {
                        var job = CreateSyncJob(row);

                        var excludedFolderIds =
                            ExecuteQuery(ExcludedFolderQuery, new DbParameter("JobId", DbType.Int32, job.Id));

                        // Both branches add the job; the else branch only fills in its exclusions
                        // first.
                        if (excludedFolderIds.Tables.Count <= 0 || excludedFolderIds.Tables[0].Rows.Count <= 0)
                        {
                            jobs.Add(job);
                        }
                        else
                        {
                            foreach (DataRow excludedFolderId in excludedFolderIds.Tables[0].Rows)
                            {
                                job.ExcludedFolderIds.Add(excludedFolderId["FolderId"].ToString());
                            }

                            jobs.Add(job);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown. Jobs read before the failure stay in the list, so
                // a caller may get a partial or empty list.
                trace.Error("SQLite threw an exception.");
                trace.Except(ex);
            }

            trace.Exit();
            return jobs;
        }

        /// <summary>
        /// Reading gives null both for an unknown id and after a logged error. Assigning null
        /// deletes the job with this id. Assigning a job saves it under value.Id, and jobId is then
        /// not used. Errors in the setter are logged and swallowed.
        /// </summary>
        public SyncJob this[uint jobId]
        {
            get
            {
                var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(),
                                                FunctionTraceLevel.Debug2);
                try
                {
                    var returnJob = SelectJobById(jobId);
                    trace.Exit();
                    return returnJob;
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                    trace.Exit();
                    return null;
                }
            }
            set
            {
                var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(),
                                                FunctionTraceLevel.Debug2);
                try
                {
                    if (value != null)
                    {
                        UpdateOrInsertJob(value);
                    }
                    else
                    {
                        DeleteJob(jobId);
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
                trace.Exit();
            }
        }

        private void CreateOrOpenDatabase()
        {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(),
                                            FunctionTraceLevel.Debug2);

            // Runs the schema setup only while _sqldb is still unset, which means on the first
            // call.
            if (_sqldb == null)
            {
                _sqldb = new SQLiteDatabase(_databaseFilename, false);

                // SyncJobs table
                var sql = @"CREATE TABLE IF NOT EXISTS [SyncJobs] 
                      (
                         [Id] INTEGER UNIQUE ON CONFLICT REPLACE, 
                         [FolderId] TEXT, 
                         [LocalFolderPath] TEXT, 
                         [JobState] INTEGER,
                         [FileName] TEXT,
                         [FolderType] TEXT,
                         [ProgenyEditDate] INTEGER
                      )";
                // Id is UNIQUE ON CONFLICT REPLACE, so inserting an existing Id replaces that row
                // instead of failing.
                _sqldb.ExecuteNonQuery(sql);

                // CREATE TABLE IF NOT EXISTS leaves an older table as it is, so any of these
                // columns it lacks are added here. Existing rows get NULL in the new columns,
                // which CreateSyncJob turns into empty text or 0 ticks.
                if (!_sqldb.ColumnExists("SyncJobs", "FileName"))
                {
                    _sqldb.ExecuteNonQuery("alter table [SyncJobs] add [FileName] text");
                }
                if (!_sqldb.ColumnExists("SyncJobs", "FolderType"))
                {
                    _sqldb.ExecuteNonQuery("alter table [SyncJobs] add [FolderType] text");
                }
                if (!_sqldb.ColumnExists("SyncJobs", "ProgenyEditDate"))
                {
                    _sqldb.ExecuteNonQuery("alter table [SyncJobs] add [ProgenyEditDate] INTEGER");
                }

                sql = @"CREATE TABLE IF NOT EXISTS [ExcludedFolderIds] 
                      (
                         [FolderId] TEXT, 
                         [JobId] INTEGER,
                         PRIMARY KEY(FolderId,JobId)
                      )";
                // The composite key stores each folder id at most once per job, and REPLACE INTO
                // overwrites a repeated pair.
                _sqldb.ExecuteNonQuery(sql);
            }

            trace.Exit();
        }

        private void OpenDatabase()
        {
            if (_sqldb.Connection.State != ConnectionState.Open)
            {
                _sqldb.Connection.Open();
            }
        }

        /// <summary>
        /// Errors from closing are logged and dropped, so disposing does not throw from here.
        /// </summary>
        private void CloseDatabase()
        {
            var trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(),
                                            FunctionTraceLevel.Debug2);
            try
            {
                _sqldb.Connection.Close();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            trace.Exit();
        }

        private DataSet ExecuteQuery(string sql, params DbParameter[] parameters)
        {
            // The connection is opened on demand whenever it is not Open, which also covers use
            // after CloseDatabase.
            if (_sqldb.Connection.State != ConnectionState.Open)
            {
                OpenDatabase();
            }

            return _sqldb.ExecuteQuery(sql, parameters);
        }

        private void ExecuteNonQuery(string sql, params DbParameter[] parameters)
        {
            if (_sqldb.Connection.State != ConnectionState.Open) { OpenDatabase(); }

            _sqldb.ExecuteNonQuery(sql, parameters);
        }

        private SyncJob SelectJobById(uint jobId)
        {
            // Returns null when no row matches. Otherwise only the first row is used, and the
            // unique Id makes it the only one.
            var result = ExecuteQuery("SELECT * FROM SyncJobs WHERE Id = @JobId"
                , new DbParameter("JobId", DbType.Int32, jobId));

            if (result.Tables.Count > 0 && result.Tables[0].Rows.Count > 0)
            {
                var returnValue = CreateSyncJob(result.Tables[0].Rows[0]);

                var excludedFolderIds =
                        ExecuteQuery(ExcludedFolderQuery, new DbParameter("JobId", DbType.Int32, jobId));

                if (excludedFolderIds.Tables.Count <= 0 || excludedFolderIds.Tables[0].Rows.Count <= 0)
                {
                    return returnValue;
                }

                // Otherwise, loop through and add the found values.

                foreach (DataRow excludedFolderId in excludedFolderIds.Tables[0].Rows)
                {
                    returnValue.ExcludedFolderIds.Add(excludedFolderId["FolderId"].ToString());
                }

                return returnValue;
                
            }

            return null;
        }

        /// <summary>
        /// Text columns holding DBNull become empty strings through ToString, while a DBNull Id
        /// makes Convert.ToUInt32 throw.
        /// </summary>
        private SyncJob CreateSyncJob(DataRow row)
        {

            var job = new SyncJob
            {
                Id = Convert.ToUInt32(row["Id"]),
                FolderId = row["FolderId"].ToString(),
                FileName = row["FileName"].ToString(),
                LocalFolderPath = row["LocalFolderPath"].ToString()
            };

            RootFolderType rootFolderType;
            RootFolderType.TryParse(row["FolderType"].ToString(), out rootFolderType);
            // A stored type of Unknown is replaced by one inferred from LocalFolderPath, the same
            // rule getRootFolderTypeParam applies when saving.
            job.RootFolderType = rootFolderType == RootFolderType.Unknown ? SyncJob.GetRootFolderTypeFromPath(job.LocalFolderPath) : rootFolderType;
            var progenyDate = row["ProgenyEditDate"];
            // Rows written before the ProgenyEditDate column existed hold NULL there and read as 0
            // ticks.
            job.ProgenyEditDateUtcTicks = progenyDate is DBNull ? 0 : Convert.ToInt64(progenyDate);

            return job;
        }

        private void UpdateOrInsertJob(SyncJob job)
        {
            // REPLACE INTO overwrites the row with the same Id, so this both inserts new jobs and
            // updates saved ones. JobState is always written as 0.
            var sql = @"REPLACE INTO SyncJobs (
                    Id, 
                    FolderId, 
                    LocalFolderPath,
                    JobState,
                    FileName,
                    FolderType,
                    ProgenyEditDate
                  ) values ( 
                    @id, 
                    @folderId, 
                    @localFolderPath,
                    @jobState,
                    @fileName,
                    @folderType,
                    @progenyEditDate)";
            
            List<DbParameter> parameters = new List<DbParameter>(15)
            {
                new DbParameter("@id", DbType.Int32, job.Id),
                new DbParameter("@folderId", DbType.String, job.FolderId),
                new DbParameter("@localFolderPath", DbType.String, job.LocalFolderPath),
                new DbParameter("@jobState", DbType.Int32, 0),
                new DbParameter("@fileName", DbType.String, job.FileName),
                new DbParameter("@folderType", DbType.String, getRootFolderTypeParam(job)),
                new DbParameter("@progenyEditDate", DbType.Int64, job.ProgenyEditDateUtcTicks)
            };

            ExecuteNonQuery(sql, parameters.ToArray());

            // A null ExcludedFolderIds leaves the job's stored exclusions unchanged, while a list,
            // even an empty one, replaces them.
            if (job.ExcludedFolderIds != null)
            {

                sql = @"REPLACE 
                        INTO ExcludedFolderIds 
                        (FolderId, JobId) 
                        VALUES ";

                // Builds one VALUES tuple per folder id, each with its own numbered parameter. For
                // job 7 with exclusions A and B, the command is the delete followed by VALUES
                // (@excludedFolderId0, @jobId), (@excludedFolderId1, @jobId), with @jobId = 7.
                var values = "";
                var excludedParameters = new List<DbParameter> { new DbParameter("@jobId", DbType.Int32, job.Id) };
                var index = 0;
                foreach (var folderId in job.ExcludedFolderIds)
                {
                    if (!string.IsNullOrEmpty(values)) { values += ", "; } // Required to give valid sql

                    var parameterName = "@excludedFolderId" + index++;
                    values += string.Format("({0}, @jobId)", parameterName);
                    excludedParameters.Add(new DbParameter(parameterName, DbType.String, folderId));
                }
                if (!string.IsNullOrEmpty(values))
                {
                    // Deleting first removes exclusions that are no longer in the list before the
                    // current ones are inserted.
                    ExecuteNonQuery(DeleteExcludedFolderQuery + sql + values, excludedParameters.ToArray());
                }
                else {
                    // An empty list only clears the job's exclusions, because a REPLACE with no
                    // VALUES would not be valid SQL.
                    ExecuteNonQuery(DeleteExcludedFolderQuery, new DbParameter("@jobId", DbType.Int32, job.Id));
                }

            }
        }

        /// <summary>
        /// Writes the type inferred from LocalFolderPath in place of Unknown; any other value is
        /// stored by name through ToString.
        /// </summary>
        private string getRootFolderTypeParam(SyncJob job)
        {
            if (job.RootFolderType == RootFolderType.Unknown)
            {
                //This may happen if the job was created without setting the rootFolderType
                return SyncJob.GetRootFolderTypeFromPath(job.LocalFolderPath).ToString();
            }
            else {
                return job.RootFolderType.ToString();
            }
        }

        /// <summary>
        /// Removes the job row and its exclusions, and an unknown id changes nothing. Unlike the
        /// indexer setter, this lets errors reach the caller.
        /// </summary>
        public void DeleteJob(uint id)
        {
            if (_sqldb.Connection.State != ConnectionState.Open) { OpenDatabase(); }

            ExecuteNonQuery("DELETE FROM SyncJobs WHERE Id = @id"
                , new DbParameter("@id", DbType.String, id));
            ExecuteNonQuery(DeleteExcludedFolderQuery
                , new DbParameter("@jobId", DbType.Int32, id));
        }
    }

}
