using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using JalvaRa.Diagnostics;

namespace JalvaRa.SQLite
{
	/// <summary>
	/// A wrapper for the System.Data.SQLite.SQLiteConnection class.
	/// </summary>
	/// <remarks>
	/// because Sqlite connection becomes invalid after the app is put into background for some reaosn
	/// we need to dispose it and create a new one. When connecton is invalid, dispose removes it from the pool
	/// so it wont' get reused: http://system.data.sqlite.org/index.html/tktview/4ee48152f8206da990e40c7e17b3ba449c2b89de (app needs to be restarted). http://system.data.sqlite.org/index.html/tktview/3c657bc22a9fce96b02abc2383bee15c7360aea3 (dev hasasn't fixed it yet)
	/// </remarks>
	public class SQLiteDatabase : IDisposable
	{
		private string _databaseFilename;
		SQLiteConnection _conn;
		private bool _disposed;
		
		/// <summary>
		/// Clears a read-only flag first, then opens the connection at once. The instance owns the
		/// connection until Dispose.
		/// </summary>
		public SQLiteDatabase(string filename, bool toFullPath = false)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.VV3);
			EnsureDatabaseIsWritable(filename);

			// Each pair of backslashes, as at the start of a UNC path, becomes four before going
			// into the connection string. For example, \\server\share\a.db becomes
			// \\\\server\share\a.db; single separators are unchanged.
			if (filename.Contains( "\\\\" ))
			{
				var filenameIn = filename;
				filename = filename.Replace( "\\\\", "\\\\\\\\" );
				ft.Log(FunctionTraceLevel.Verbose, "SQLite database specified fileName: '{0}' contains'\\\\' => adjusted to: '{1}'", filenameIn, filename );
			}

			_databaseFilename = filename;
			// Pooling is off, so disposing the connection closes it rather than returning it to a
			// pool. Uses the WAL journal with Normal sync.
			var conn_string = new SQLiteConnectionStringBuilder()
			{
				DataSource = _databaseFilename, 
				Version = 3,   
				ToFullPath = toFullPath,
				Pooling = false,
				JournalMode = SQLiteJournalModeEnum.Wal,
				SyncMode = SynchronizationModes.Normal
			};

			_conn = new SQLiteConnection(conn_string.ToString());
			_conn.Open();

			ft.Exit();
		}

		/// <summary>
		/// Best effort: any failure is logged and swallowed. A missing file is only logged and left
		/// to the open that follows.
		/// </summary>
		public void EnsureDatabaseIsWritable(string fileName)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.VV3);

			try
			{
				if (File.Exists( fileName))
				{
					FileInfo fileInfo = new FileInfo(fileName);
					if (fileInfo.IsReadOnly)
					{
						ft.Log(FunctionTraceLevel.Warning, "Database file '{0}' is read-only. Attempting to remove attritbute.", fileName);
						fileInfo.IsReadOnly = false;
					}
				}
				else
				{
					ft.Log("Database file does not exist: {0}", fileName);
				}
			}
			catch(Exception ex)
			{
				ft.Error("Exception occurred attempting to clear read-only attribute on file: {0}", fileName);
				ft.Except(ex);
			}
		}


		public SQLiteConnection Connection { get { return _conn; } }

		private void Close()
		{
			_conn.Close();
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	 
		/// <summary>
		/// The connection is disposed only on the Dispose path. The finalizer only sets the flag,
		/// because the connection may already have been finalized.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					if (_conn != null)
						_conn.Dispose();
				}
				_disposed = true;
			}
		}

		~SQLiteDatabase()
		{
			Dispose(false);
		}
		
		/// <summary>
		/// Delete the underlying Sqlite file - closes the connection before deleting the file.
		/// This functions like the ExecuteNonQuery method in that it closes the SQLite connection
		/// after the delete operation completes.
		/// </summary>
		/// <remarks>System.Data.SQLite.SQLiteConnection.Close() does not alway close the connection if the
		/// connection pool is receiving a high number of open/close operations. The behavior happens when the
		/// connecion pool is above a specific size presummible so resources can be recovered.</remarks>
		public void Delete()
		{
			// The connection is closed first so it no longer holds the file being deleted.
			if (_conn.State != ConnectionState.Closed)
			{
				_conn.Close();
			}
			File.Delete(_databaseFilename);
		}

        public bool TableExists(string tableName)
        {
            // A quote would end the string literal in the Select filter below, so such names throw
            // instead.
            if (tableName.IndexOf('\'') != -1)
            {
                throw new ApplicationException("Bad table name!");
            }

            DataTable tbTbl = _conn.GetSchema("Tables");

            // This is a DataTable filter over the schema rows, not SQL run against the database.
            DataRow[] rows = tbTbl.Select("Table_Name = '" + tableName + "'");

            return (rows.Length > 0);
        }


        public bool ColumnExists(string tableName, string columnName)
        {
            DataTable tbTbl = _conn.GetSchema("Columns");

            // Quotes are doubled for the filter expression, and null names become empty strings.
            // True only when exactly one row matches.
            var filterExpression = string.Format("Table_Name = '{0}' AND COLUMN_NAME='{1}'",
                (tableName ?? "").Replace("'", "''"), (columnName ?? "").Replace("'", "''"));
            DataRow[] rows = tbTbl.Select(filterExpression);

            return (1 == rows.Length);
        }

		/// <summary>
		/// Execute a query against the database.
		/// </summary>
		/// <param name="sql">SQL to execute.</param>
		/// <param name="parameters">Parameters of query.</param>
		/// <returns>DataSet returned from query.</returns>
		/// <remarks>Connection is not closed in order to preserve sqlite connection pool size</remarks>
		public DataSet ExecuteQuery(string sql, params DbParameter[] parameters)
		{
			// Each DbParameter is copied into a SQLite parameter by name and type. A null array
			// means no parameters.
			using (SQLiteCommand cmd = new SQLiteCommand(_conn))
			{
				cmd.CommandText = sql;
				if (parameters != null)
				{
					foreach (DbParameter p in parameters)
					{
						SQLiteParameter param = new SQLiteParameter(p.Name, p.Type);
						param.Value = p.Value;
						cmd.Parameters.Add(param);
					}
				}

				SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);
				DataSet result = new DataSet();
				// Fill reads every result set into the DataSet before the command is disposed.
				adapter.Fill(result);
				cmd.Parameters.Clear();

				return result;
			}
		}

		/// <summary>
		/// Execute a nonquery against the database (INSERT, UPDATE, DELETE, etc).
		/// </summary>
		/// <param name="sql">SQL to execute.</param>
		/// <param name="parameters">Parameters of query.</param>
		/// <returns>Number of rows affected.</returns>
		/// <remarks>Connection is not closed in order to preserve sqlite connection pool size</remarks>
		public int ExecuteNonQuery(string sql, params DbParameter[] parameters)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.VV3);

			int result;
			// Each statement runs in its own transaction. If it throws, the transaction is
			// disposed without Commit and the change is rolled back.
			using (SQLiteTransaction tr = _conn.BeginTransaction())
			{
				result = ExecuteNonQueryCmd(ft, sql, parameters);
				tr.Commit();
			}

			ft.Exit();
			return result;
		}

		/// <summary>
		/// Execute a nonquery operation against the database for a variety of objects.
		/// This is more efficient than multiple calls to ExecuteNonQuery, due to the fact that we can do a batch of transactions.
		/// </summary>
		/// <param name="sql">SQL statement to execute multiple objects against.</param>
		/// <param name="objects">List of objects to execute SQL nonquery.</param>
		/// <param name="parameterGenerator">Given an object from the objects list, return the corresponding db parameters.</param>
		/// <returns>Number of rows affected.</returns>
		/// <remarks>Connection is not closed in order to preserve sqlite connection pool size</remarks>
		public int ExecuteNonQueries(string sql, IEnumerable<object> objects, Func<object, DbParameter[]> parameterGenerator)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.VV3);

			int changed = 0;
			// One transaction covers all objects: every statement commits together, or none do if
			// any throws. Only positive row counts are added to the total.
			using (SQLiteTransaction tr = _conn.BeginTransaction())
			{
				foreach (var o in objects)
				{
					DbParameter[] parameters = parameterGenerator(o);
					int result = ExecuteNonQueryCmd(ft, sql, parameters);
					if (result > 0)
						changed += result;
				}
				tr.Commit();
			}

			ft.Exit();
			return changed;
		}

		private int ExecuteNonQueryCmd(FunctionTrace trace, string sql, DbParameter[] parameters)
		{
			int result;
			using (SQLiteCommand cmd = _conn.CreateCommand())
			{
				cmd.CommandText = sql;
				if (parameters != null)
				{
					foreach (DbParameter p in parameters)
					{
						SQLiteParameter param = new SQLiteParameter(p.Name, p.Type) { Value = p.Value };
						cmd.Parameters.Add(param);
					}
				}

				try
				{
					result = cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					// Logs the SQL and parameter values, then rethrows with the original stack
					// trace.
					trace.Error("Exception executing nonquery. Sql = '{0}', parameters = '{1}'", sql, parameters == null ? "" : string.Join(",", parameters.Select(p => p.Value)));
					trace.Except(ex);
					throw;
				}
			}

			return result;
		}

		/// <summary>
		/// Reads a tick count written by DateTimeToString as UTC and returns it as local time. Text
		/// that does not parse, or a value that cannot be converted, gives DateTime.MinValue rather
		/// than throwing.
		/// </summary>
		public static DateTime StringToDateTime(string value)
		{
			long dateTimeInTicks;
			DateTime result;
			try
			{
				if (long.TryParse(value, out dateTimeInTicks))
				{
					result = new DateTime(dateTimeInTicks, DateTimeKind.Utc);
					result = result.ToLocalTime();
				}
				else
				{
					result = DateTime.MinValue;
				}
			}
			catch
			{
				result = DateTime.MinValue;
			}
			return result;
		}

		public static string DateTimeToString(DateTime value)
		{
			// Always stored as UTC ticks; a Local or Unspecified value is converted from local
			// time first. A UTC value one second after DateTime.MinValue is stored as "10000000".
			return value.ToUniversalTime().Ticks.ToString();
		}
	}

	/// <summary>
	/// Represents a database parameter.
	/// </summary>
	public class DbParameter
	{
		public string Name;
		public DbType Type;
		public object Value;

		public DbParameter()
		{
			Name = "";
			Type = DbType.AnsiString;
			Value = null;
		}

		public DbParameter(string parameterName, DbType parameterDbType, object parameterValue)
		{
			Name = parameterName;
			Type = parameterDbType;
			Value = parameterValue;
		}
	}

}
