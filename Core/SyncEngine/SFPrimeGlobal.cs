/*
 * Base class that opens or creates the hidden SQLite file .syncdb inside a hidden .Database folder
 * under the configured root, and checks its schema version. The constructor finds the path and
 * creates a fresh database when the file is missing, empty or lacks a Version table. It flags an
 * upgrade when the stored version is older than SFDB_Version, and deletes and recreates the file
 * when the stored version is newer. Derived classes run SQL through the protected Execute helpers,
 * each of which reopens a closed connection first. FinishUpgrade records the current version, and
 * Dispose releases the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;
using JalvaRa.SQLite;
using SyncCommon.Settings;

namespace JalvaRa.SyncEngine
{
    public abstract class SFPrimeGlobal : IDisposable
    {
        #region Constants

        public const string GlobalDbDirectoryPath = ".Database";
        public const string GlobalPrimeDBName = ".syncdb";
        /// <summary>
        /// SQLite connection option selecting write-ahead-log journaling.
        /// </summary>
        protected const string DefaultConnectStringOptions = "journal mode=WAL;";

        private const string VersionTableName = "Version";
        /// <summary>
        /// Schema version this code writes; a file that reports a lower number is flagged for
        /// upgrade, and one that reports a higher number is reset.
        /// </summary>
        protected const int SFDB_Version = 6;

        #endregion Constants

        #region Private Member Variables

        private bool _isUpgradingDb;
        private SQLiteDatabase _sqldb;
        private string _databaseFilename;

        #endregion Private Member Variables

        #region Private Properties

        protected SQLiteDatabase SqlDb => _sqldb;

        protected string DatabaseFilename => _databaseFilename;

        protected int SFDB_VersionInDisk
        {
            get
            {
                const string VersionQuery = "SELECT SFDB_Version FROM Version LIMIT 1";

                // Stays 0 if the query returns no rows, which the constructor treats as older than
                // SFDB_Version and therefore as an upgrade.
                var result = 0;
                var data = this.ExecuteQuery(VersionQuery);
                if (data.Tables.Count > 0)
                {
                    // Each row overwrites the result, so with several rows the last one read wins;
                    // the query's LIMIT 1 keeps it to one.
                    foreach (var row in data.Tables[0].Rows)
                    {
                        result = Convert.ToInt32((row as DataRow)[0]);
                    }
                }
                return result;
            }
            set
            {
                // Deletes first so the table keeps a single row, whatever it held before.
                const string VersionInsert = @"DELETE FROM Version; INSERT INTO Version (
                             SFDB_Version
                           ) values 
                           (
                             @version
                           )";
                this.ExecuteNonQuery(VersionInsert, new DbParameter("@version", DbType.Int32, value));
            }
        }

        #endregion Private Properties

        #region Public Properties

        /// <summary>
        /// True from construction until FinishUpgrade when the stored version was older than
        /// SFDB_Version.
        /// </summary>
        public bool isUpgradingDb => _isUpgradingDb;

        public void FinishUpgrade()
        {
            // Until this runs, the file keeps its old version number, so a new instance would flag
            // the upgrade again.
            SFDB_VersionInDisk = SFDB_Version;
            _isUpgradingDb = false;
        }

        #endregion Public Properties

        #region Constructors/Destructors/Static Constructors

        #region Constructors

        // The SFPrimeGlobal object constructor make sure that the database
        // is created and opened as expected. If the database already exists and passes
        // our verification then we proceed to instantiate the object
        public SFPrimeGlobal()
        {
            // The path lookup can throw before the try block below, for a missing root or a
            // pending wipe; in that case no database is opened.
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            _databaseFilename = SFPrimeGlobal.GetGlobalDatabaseFilePath(trace);

            try
            {
                // Make sure the database is available in the specified path and if not available create it.
                // If the database exists, do not try and open it unless it checks out with all baseline requirements
                // If it does not meet the requirements start over
                if (!File.Exists(_databaseFilename))
                {
                    CreateEmptyDatabase();
                }
                else
                {
                    var fileInfo = new FileInfo(_databaseFilename);
                    // A zero-length file holds no schema, so it is rebuilt rather than opened.
                    if (fileInfo.Length == 0)
                    {
                        CreateEmptyDatabase();
                    }
                    else
                    {
                        _sqldb = new SQLiteDatabase(_databaseFilename, false);

                        // If the database exists then make sure the mandatory table(s) are available
                        // If not then we assume the database is corrupt or empty for whatever reason, so we recreate
                        // a new empty one here
                        if (_sqldb == null || !_sqldb.TableExists(VersionTableName))
                        {
                            CreateEmptyDatabase();
                        }
                        else
                        {
                            // For example, a stored version of 5 sets the upgrade flag and keeps
                            // the data, 7 discards the file, and 6 changes nothing. Each
                            // comparison reads the Version table again.
                            if (SFDB_VersionInDisk < SFDB_Version)
                            {
                                _isUpgradingDb = true;
                                trace.Log(FunctionTraceLevel.Info, "Global Prime database is upgrading");
                            }
                            else if (SFDB_VersionInDisk > SFDB_Version)
                            {
                                // Disposed and nulled first so the file handle is released before
                                // the delete, and so that CreateEmptyDatabase does not dispose the
                                // same object a second time.
                                _sqldb.Dispose();
                                _sqldb = null;
                                File.Delete(_databaseFilename);
                                CreateEmptyDatabase();
                                trace.Log(FunctionTraceLevel.Info, "Global Prime database is downgrading, resetting database");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                trace.Error("Failed to open or create the SFPrimeGlobal database for path '{0}'.", _databaseFilename);
                trace.Except(ex);

                // Releases any handle opened before the failure; the exit is logged before
                // rethrowing, so the trace records it.
                _sqldb?.Dispose();

                trace.Exit();
                throw;
            }
            trace.Exit();
        }

        #endregion Constructors

        /// <summary>
        /// Deletes and recreates the database file without needing an instance.
        /// </summary>
        public static void ResetDatabase()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            var filename = SFPrimeGlobal.GetGlobalDatabaseFilePath(trace);
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            CreateEmptyDatabase(filename);

            trace.Exit();
        }
        #endregion Constructors/Destructors/Static Constructors

        #region Public Methods

        /// <summary>
        /// Throws IOException if the root is missing. Each call also reapplies job folder
        /// permissions to the .Database folder.
        /// </summary>
        protected static string GetGlobalDatabaseFolderPath(FunctionTrace trace)
        {
            var jobRootFolder = Settings.Folders.RootLocation;

            if (!Directory.Exists(jobRootFolder))
            {
                throw new IOException($"Path does not refer to an existing directory: '{jobRootFolder}'");
            }

            jobRootFolder = Path.Combine(jobRootFolder, GlobalDbDirectoryPath);

            // Make sure .Database path exists..
            if (!Directory.Exists(jobRootFolder))
            {
                // A non-empty wipe token stops the folder from being created, so no database is
                // built on a device with a wipe pending; in that case a plain Exception is thrown.
                if (!string.IsNullOrEmpty(Settings.Device.WipeToken))
                {
                    // trace may be null, as when this is called from the static
                    // CreateEmptyDatabase.
                    trace?.Exit("Wipe pending for device. Creation of Prime DB not required.");
                    throw new Exception("Wipe pending for device.");
                }
                CreateGlobalDbDirectory(jobRootFolder);
            }

            PermissionManagerFactory.GetPermissionManager().SetFolderPermissions(
                Permissions.JobFolderPermissions, jobRootFolder);

            return jobRootFolder;
        }

        protected static string GetGlobalDatabaseFilePath(FunctionTrace trace) =>
            Path.Combine(GetGlobalDatabaseFolderPath(trace), GlobalPrimeDBName);

        /// <summary>
        /// Only closes the connection: the Execute helpers reopen it on their next call, and
        /// Dispose still releases the database.
        /// </summary>
        protected void Close()
        {
            if (_sqldb != null && _sqldb.Connection.State == System.Data.ConnectionState.Open)
            {
                _sqldb.Connection.Close();
            }
        }

        #endregion Public Methods

        #region IDisposable Implementation

        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Follows the standard dispose pattern. The finalizer passes false so the managed database
        /// object is not touched from the finalizer thread, and the flag makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _sqldb != null)
                {
                    _sqldb.Dispose();
                }
                _disposed = true;
            }
        }

        ~SFPrimeGlobal()
        {
            Dispose(false);
        }

        #endregion IDisposable Implementation

        #region Private Methods

        private static void CreateGlobalDbDirectory(string folderPath)
        {
            // The folder is created while the using scope holds a full-control guarantee on the
            // root; the guarantee is disposed when the block exits.
            using (PermissionManagerFactory.GetPermissionManager().GuaranteeFolderPermissions(
                Permissions.FullControlPermissions, Settings.Folders.RootLocation, true))
            {
                var directory = Directory.CreateDirectory(folderPath);
                // Hidden is combined with Directory so the attribute set still marks a directory.
                directory.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
        }

        private void CreateEmptyDatabase()
        {
            // Releases any handle to the old file before a new database object replaces it.
            _sqldb?.Dispose();
            _sqldb = CreateEmptyDatabase(_databaseFilename);
        }

        private static SQLiteDatabase CreateEmptyDatabase(string databaseFileName)
        {
            // Recomputes the folder instead of deriving it from the file name, so it can throw for
            // a missing root or a pending wipe, just like the constructor's lookup.
            var containingFolderPath = GetGlobalDatabaseFolderPath(null);
            var permissionManager = PermissionManagerFactory.GetPermissionManager();
            using (permissionManager.GuaranteeFolderPermissions(
                Permissions.FullControlPermissions, containingFolderPath, true))
            {
                var possibleResult = new SQLiteDatabase(databaseFileName,  false);


                // Create "version" table
                const string TableCreate = "CREATE TABLE [Version] ([SFDB_Version] INTEGER)";
                // A Version table with one row holding SFDB_Version is what the constructor checks
                // before accepting an existing file.
                possibleResult.ExecuteNonQuery(TableCreate);

                // Insert current version
                const string VersionInsert = @"INSERT INTO Version (
                        SFDB_Version
                    ) values 
                    (
                        @version
                    )";
                DbParameter[] prms =
                {
                     new DbParameter ("@version", DbType.Int32, SFDB_Version)
                };
                possibleResult.ExecuteNonQuery(VersionInsert, prms);

                // Make the file hidden
                File.SetAttributes(databaseFileName, File.GetAttributes(databaseFileName) | FileAttributes.Hidden);

                // Reapplies job permissions to the folder after full control was needed to create
                // the file.
                permissionManager.SetFolderPermissions(
                    Permissions.JobFolderPermissions, containingFolderPath);

                return possibleResult;
            }
        }

        /// <summary>
        /// Throws when no database object exists, and skips opening a connection that is already
        /// open.
        /// </summary>
        public void OpenDatabase()
        {
            if (null == _sqldb)
            {
                throw new Exception("Failed to initialize SFPrimeGlobal database");
            }

            if (_sqldb.Connection.State != ConnectionState.Open)
            {
                _sqldb.Connection.Open();
            }
        }

        protected System.Data.DataSet ExecuteQuery(string sql, params DbParameter[] parameters)
        {
            if (null == _sqldb)
            {
                throw new Exception("Failed to initialize SFPrimeGlobal database");
            }

            // Each helper repeats the null check and reopens a connection that Close has closed
            // before running its statement.
            if (_sqldb.Connection.State != ConnectionState.Open)
            {
                this.OpenDatabase();
            }

            return _sqldb.ExecuteQuery(sql, parameters);
        }

        protected int ExecuteNonQuery(string sql, params DbParameter[] parameters)
        {
            if (null == _sqldb)
            {
                throw new Exception("Failed to initialize SFPrimeGlobal database");
            }

            if (_sqldb.Connection.State != ConnectionState.Open)
            {
                this.OpenDatabase();
            }

            return _sqldb.ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// Hands the statement, the objects and the parameter generator to the database, and
        /// returns its int result.
        /// </summary>
        protected int ExecuteNonQueries(string sql, IEnumerable<object> objects, Func<object, DbParameter[]> parameterGenerator)
        {
            if (null == _sqldb)
            {
                throw new Exception("Failed to initialize SFPrimeGlobal database");
            }

            if (_sqldb.Connection.State != ConnectionState.Open)
            {
                this.OpenDatabase();
            }

            return _sqldb.ExecuteNonQueries(sql, objects, parameterGenerator);
        }

        #endregion Private Methods
    }
}
