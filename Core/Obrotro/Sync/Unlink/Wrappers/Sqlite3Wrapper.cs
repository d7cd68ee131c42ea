/*
 * Holds at most one SQLite database handle: OpenDatabase creates it, ExecuteQuery runs commands
 * against it, and Close releases it and sets it back to null. IsDatabaseOpen needs both a handle
 * and a connection in the Open state.
 */
using System;
using System.Data;
using Obrotro.Sync.Unlink.Interfaces;
using JalvaRa.SQLite;

namespace Obrotro.Sync.Unlink.Wrappers
{
    internal class Sqlite3Wrapper : ISqlite3Wrapper
    {
        private SQLiteDatabase _sqldb;

        #region ISqlite3Wrapper implemenetation

        public void OpenDatabase(string dbName)
        {
            try
            {
                _sqldb = new SQLiteDatabase(dbName, false);
            }
            catch (Exception ex)
            {
                // Clearing the handle makes IsDatabaseOpen report false after a failed open, so
                // callers' Close checks skip it.
                _sqldb = null;
                throw new Exception($"Unable to open {dbName}: {ex.Message}");
            }
        }

        public bool IsDatabaseOpen => _sqldb != null && _sqldb.Connection.State == ConnectionState.Open;

        public DataSet ExecuteQuery(string command, params DbParameter[] parameters)
        {
            // Guards queries issued before OpenDatabase or after Close, both of which leave the
            // handle null.
            if (_sqldb == null)
            {
                throw new ArgumentException("SQL Database is null");
            }

            return _sqldb.ExecuteQuery(command, parameters);
        }

        public void Close()
        {
            // Does nothing when no database is open, so a second Close call is harmless.
            if (IsDatabaseOpen)
            {
                _sqldb.Connection.Close();
                _sqldb.Dispose();
                _sqldb = null;
            }
        }

        #endregion
    }
}
