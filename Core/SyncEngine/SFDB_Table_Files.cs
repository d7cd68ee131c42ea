/*
 * Maintains the SQLite "Files" table that records recently synced and failed files for the sync
 * engine's dashboard. The constructor creates the table or upgrades an older on-disk schema step
 * by step, and on the way to version 6 copies checkout data into the CICO table. GetRecentFiles
 * reads rows newest first and turns each into a SyncedFile or an ErroredFile. AddRecentFiles
 * writes those two kinds with separate queries and then prunes the table. Error-free rows are
 * capped by Prune, while failed rows stay until CleanFailedFiles or an explicit removal deletes
 * them.
 */
using JalvaRa.Diagnostics;
using JalvaRa.SQLite;
using JalvaRa.SyncEngine.Dashboard;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
namespace JalvaRa.SyncEngine
{
	public class SFDB_Table_Files : SFPrimeGlobal
	{
		private const string FileTableName = "Files";
		/// <summary>
		/// Chooses whether text columns get NOCASE collation when CreateEmptyTable builds the
		/// table. It is also handed on to the CICO table during migration.
		/// </summary>
		private bool FileSystemCaseSensitive;
		public const string SyncUserFileCreator = "Self";
		/// <summary>
		/// Returns rows ordered by ActionDateTicks, newest first. whereClause is appended as raw
		/// SQL after WHERE, and limit adds a LIMIT clause. If the query yields no table, the list
		/// comes back empty.
		/// </summary>
		private global::System.Collections.Generic.List<SFPrimeGlobalFile> GetFiles(global::System.Nullable<global::System.Int32> limit = null, global::System.String whereClause = null)
		{
			var list = new global::System.Collections.Generic.List<SFPrimeGlobalFile>();
			global::System.String sql = "SELECT FilePath, ID, ActionDateTicks, ErrorCode, Creator, CreatedBySelf FROM Files " + ((whereClause != null) ? ("WHERE " + whereClause) : "") + " ORDER BY ActionDateTicks DESC " + (limit.HasValue ? ("LIMIT " + limit) : "");
			global::System.Data.DataSet dataSet = ExecuteQuery(sql, new DbParameter[]
			{
			});
			bool hasTable = dataSet.Tables.Count > 0;
			if (hasTable)
			{
				foreach (DataRow row in dataSet.Tables[0].Rows)
					list.Add(new SFPrimeGlobalFile(row));
			}

			return list;
		}
		public global::System.Collections.Generic.ICollection<RecentFile> GetRecentFiles(global::System.Nullable<global::System.Int32> limit = null)
		{
			var list = new global::System.Collections.Generic.List<RecentFile>();
			// Failed rows are stored with ActionDateTicks 0, so they sort after every synced row.
			foreach (SFPrimeGlobalFile item in GetFiles(limit, null))
			{
				bool noErrors = item.ErrorCode == FileErrorCode.NoErrors;
				if (noErrors)
				{
					// Stored ticks are read back as a UTC DateTime, mirroring how AddRecentFiles
					// stores SyncedAtUtc.Ticks.
					var syncedFile = new SyncedFile(item.FullFilePath, new global::System.DateTime(item.ActionDateUtcTicks, global::System.DateTimeKind.Utc), item.Creator, item.CreatedBySelf);
					list.Add(syncedFile);
				}
				else
				{
					var erroredFile = new ErroredFile(item.FullFilePath, item.ErrorCode);
					list.Add(erroredFile);
				}
			}

			return list;
		}
		/// <summary>
		/// Keeps only the 100 newest error-free rows and never touches failed rows. For example,
		/// 130 synced rows and 5 failed rows become 100 synced rows and 5 failed rows.
		/// </summary>
		internal void Prune()
		{
			ExecuteNonQuery(SFDB_Table_Files.pruneQuery, new DbParameter[]
			{
			});
		}
		/// <summary>
		/// The files sequence is enumerated once per query, first for synced entries and then for
		/// failed ones. In SQLite the statement's OR IGNORE overrides the table's ON CONFLICT
		/// REPLACE, so a path that is already stored keeps its existing row.
		/// </summary>
		public void AddRecentFiles(global::System.Collections.Generic.IEnumerable<RecentFile> files)
		{
			ExecuteNonQueries(SFDB_Table_Files.addSyncedFileQuery, from f in files
			where f is SyncedFile
			select f, (object obj) => {
				var syncedFile = obj as SyncedFile;
				return new DbParameter[]{
					new DbParameter("@TICKS", DbType.Int64, syncedFile.SyncedAtUtc.Ticks),
					new DbParameter("@CREATOR", DbType.String, syncedFile.CreatorName),
					new DbParameter("@CREATED_BY_SELF", DbType.Int32, syncedFile.CreatedBySelf ? 1 : 0),
					new DbParameter("@FILEPATH", DbType.String, syncedFile.LocalPath)
				};
			});
			ExecuteNonQueries(SFDB_Table_Files.addErroredFileQuery, from f in files
			where f is ErroredFile
			select f, (object obj) => {
				var erroredFile = obj as ErroredFile;
				return new DbParameter[]{
					new DbParameter("@CODE", DbType.Int32, (int)erroredFile.ErrorCode),
					new DbParameter("@FILEPATH", DbType.String, erroredFile.LocalPath)
				};
			});
			// Runs after both inserts, so new synced rows count toward the 100-row cap.
			Prune();
		}
		/// <summary>
		/// Deletes a path's row only when it is error-free. A failed entry stays, even when an
		/// ErroredFile is passed in.
		/// </summary>
		public void RemoveRecentFiles(global::System.Collections.Generic.IEnumerable<RecentFile> files)
		{
			ExecuteNonQueries(SFDB_Table_Files.removeSyncedFileQuery, files, delegate(object obj)
			{
				RecentFile recentFile = obj as RecentFile;
				return new DbParameter[]
				{
					new DbParameter("@FILEPATH", DbType.String, recentFile.LocalPath)
				};
			});
		}
		/// <summary>
		/// Throws when no database exists and opens the connection first if it is closed. It then
		/// deletes every row whose ErrorCode differs from NoErrors.
		/// </summary>
		public void CleanFailedFiles()
		{
			bool noDatabase = base.SqlDb == null;
			if (noDatabase)
			{
				throw new global::System.Exception("Failed to initialize SFPrimeGlobal database");
			}

			bool notOpen = base.SqlDb.Connection.State != ConnectionState.Open;
			if (notOpen)
			{
				base.OpenDatabase();
			}

			string sql = "delete from Files where ErrorCode <> " + (int)FileErrorCode.NoErrors;
			base.ExecuteNonQuery(sql, null);
		}
		/// <summary>
		/// Upgrade blocks are cumulative and run oldest first. For example, a version 2 database
		/// skips the version 1 block and runs the blocks for versions below 3, 4, 5 and 6.
		/// </summary>
		public SFDB_Table_Files(bool fileSystemCaseSensitive = false)
		{
			global::JalvaRa.Diagnostics.FunctionTrace functionTrace = global::JalvaRa.Diagnostics.FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), global::JalvaRa.Diagnostics.FunctionTraceLevel.Everything);
			this.FileSystemCaseSensitive = fileSystemCaseSensitive;
			bool tableMissing = base.SqlDb != null && !base.SqlDb.TableExists("Files");
			// A table missing from an existing database is created in its current form, so none of
			// the upgrade steps run.
			if (tableMissing)
			{
				this.CreateEmptyTable();
			}
			else
			{
				bool upgrading = this.isUpgradingDb;
				if (upgrading)
				{
					bool fromVersion1 = this.SFDB_VersionInDisk == 1;
					if (fromVersion1)
					{
						// When a column already exists, the step logs an error instead of running
						// ALTER TABLE, which would fail on a duplicate column.
						bool checkedOutMissing = !base.SqlDb.ColumnExists("Files", "CheckedOut");
						if (checkedOutMissing)
						{
							base.SqlDb.ExecuteNonQuery("alter table [Files] add [CheckedOut] INTEGER", new DbParameter[]
							{
							});
						}
						else
						{
							functionTrace.Error("Unexpected column 'CheckedOut'", new object[]
							{
							});
						}

						string fileActionIndexSql = "CREATE INDEX IF NOT EXISTS FileActionIndex ON Files (FileAction DESC)";
						base.SqlDb.ExecuteNonQuery(fileActionIndexSql, new DbParameter[]
						{
						});
						string errorIndexSql = "CREATE INDEX IF NOT EXISTS Error_Index ON Files (Error DESC)";
						base.SqlDb.ExecuteNonQuery(errorIndexSql, new DbParameter[]
						{
						});
						// Moves each checkout marker out of FileAction into CheckedOut and resets
						// FileAction to NoAction. The update for checkouts by others does the
						// same.
						base.SqlDb.ExecuteNonQuery(string.Concat(new object[]
						{
							"update Files set CheckedOut = ",
							(int)SFCheckedOutState.CheckedoutBySelf,
							", FileAction = ",
							(int)SFFileAction.NoAction,
							" where FileAction = ",
							(int)SFFileAction.FileCheckedoutBySelf
						}), new DbParameter[]
						{
						});
						base.SqlDb.ExecuteNonQuery(string.Concat(new object[]
						{
							"update Files set CheckedOut = ",
							(int)SFCheckedOutState.CheckedoutByOthers,
							", FileAction = ",
							(int)SFFileAction.NoAction,
							" where FileAction = ",
							(int)SFFileAction.FileCheckedoutByOthers
						}), new DbParameter[]
						{
						});
					}

					bool olderThan3 = this.SFDB_VersionInDisk < 3;
					if (olderThan3)
					{
						bool errorCodeMissing = !base.SqlDb.ColumnExists("Files", "ErrorCode");
						if (errorCodeMissing)
						{
							base.SqlDb.ExecuteNonQuery("alter table [Files] add [ErrorCode] INTEGER", new DbParameter[]
							{
							});
						}
						else
						{
							functionTrace.Error("Unexpected column 'ErrorCode'", new object[]
							{
							});
						}

						string errorCodeIndexSql = "CREATE INDEX IF NOT EXISTS ErrorCode_Index ON Files (ErrorCode DESC)";
						base.SqlDb.ExecuteNonQuery(errorCodeIndexSql, new DbParameter[]
						{
						});
						// Existing rows predate error tracking, so every row is marked error-free.
						base.SqlDb.ExecuteNonQuery("update Files set ErrorCode = " + (int)FileErrorCode.NoErrors, new DbParameter[]
						{
						});
					}

					bool olderThan4 = this.SFDB_VersionInDisk < 4;
					if (olderThan4)
					{
						bool creatorMissing = !base.SqlDb.ColumnExists("Files", "Creator");
						if (creatorMissing)
						{
							base.SqlDb.ExecuteNonQuery("alter table [Files] add [Creator] TEXT", new DbParameter[]
							{
							});
						}
						else
						{
							functionTrace.Error("Unexpected column 'Creator'", new object[]
							{
							});
						}

						// The literal 'Self' matches SyncUserFileCreator, which marks uploaded
						// rows as created by this user.
						base.SqlDb.ExecuteNonQuery("update Files set Creator = 'Self' where FileAction = " + (int)SFFileAction.FileUploaded, new DbParameter[]
						{
						});
						bool expirationMissing = !base.SqlDb.ColumnExists("Files", "COExpirationDateTicks");
						if (expirationMissing)
						{
							base.SqlDb.ExecuteNonQuery("alter table [Files] add [COExpirationDateTicks] INTEGER", new DbParameter[]
							{
							});
						}
						else
						{
							functionTrace.Error("Unexpected column 'COExpirationDateTicks'", new object[]
							{
							});
						}
					}
					bool olderThan5 = this.SFDB_VersionInDisk < 5;
					if (olderThan5)
					{
						bool createdBySelfMissing = !base.SqlDb.ColumnExists("Files", "CreatedBySelf");
						if (createdBySelfMissing)
						{
							base.SqlDb.ExecuteNonQuery("alter table [Files] add [CreatedBySelf] INTEGER", new DbParameter[]
							{
							});
						}
						else
						{
							functionTrace.Error("Unexpected column 'CreatedBySelf'", new object[]
							{
							});
						}

						// Sets CreatedBySelf to 1 for uploaded rows or rows whose creator is
						// 'Self', and to 0 for all others. This depends on the Creator values set
						// by the version 4 step.
						base.SqlDb.ExecuteNonQuery(string.Concat(new object[]
						{
							"UPDATE Files SET CreatedBySelf = CASE ",
							" WHEN FileAction = ",
							(int)SFFileAction.FileUploaded,
							" THEN ",
							1,
							" WHEN Creator = 'Self' THEN ",
							1,
							" ELSE ",
							0,
							" END"
						}), new DbParameter[]
						{
						});
					}

					bool olderThan6 = this.SFDB_VersionInDisk < 6;
					if (olderThan6)
					{
						// Copies the checkout data from the CheckedOut and COExpirationDateTicks
						// columns into the CICO table.
						this.MigrateCICO();
					}
				}
			}

			functionTrace.Exit();
		}
		/// <summary>
		/// Does nothing when there is no database. FilePath is the primary key with ON CONFLICT
		/// REPLACE, so a second row for the same path replaces the first.
		/// </summary>
		private void CreateEmptyTable()
		{
			bool hasDatabase = base.SqlDb != null;
			if (hasDatabase)
			{
				string sql = "";
				bool fileSystemCaseSensitive = this.FileSystemCaseSensitive;
				if (fileSystemCaseSensitive)
				{
					sql = "CREATE TABLE IF NOT EXISTS [Files] ([FilePath] TEXT PRIMARY KEY ON CONFLICT REPLACE, [ID] TEXT, [FileAction] INTEGER, [ActionDateTicks] INTEGER, [Error] TEXT, [ErrorCode] INTEGER, [Creator] TEXT, [CreatedBySelf] INTEGER)";
				}
				else
				{
					// With NOCASE collation, "A.txt" and "a.txt" count as the same key, which
					// suits a file system that ignores case.
					sql = "CREATE TABLE IF NOT EXISTS [Files] ([FilePath] TEXT COLLATE NOCASE PRIMARY KEY ON CONFLICT REPLACE, [ID] TEXT COLLATE NOCASE, [FileAction] INTEGER, [ActionDateTicks] INTEGER, [Error] TEXT COLLATE NOCASE, [ErrorCode] INTEGER, [Creator] TEXT COLLATE NOCASE, [CreatedBySelf] INTEGER)";
				}

				base.SqlDb.ExecuteNonQuery(sql, new DbParameter[]
				{
				});
				string fileActionIndexSql = "CREATE INDEX IF NOT EXISTS FileActionIndex ON Files (FileAction DESC)";
				string errorIndexSql = "CREATE INDEX IF NOT EXISTS Error_Index ON Files (Error DESC)";
				string errorCodeIndexSql = "CREATE INDEX IF NOT EXISTS ErrorCode_Index ON Files (ErrorCode DESC)";
				base.SqlDb.ExecuteNonQuery(fileActionIndexSql, new DbParameter[]
				{
				});
				base.SqlDb.ExecuteNonQuery(errorIndexSql, new DbParameter[]
				{
				});
				base.SqlDb.ExecuteNonQuery(errorCodeIndexSql, new DbParameter[]
				{
				});
			}
		}
		private void MigrateCICO()
		{
			var list = new global::System.Collections.Generic.List<CheckedOutFile>();
			global::System.Data.DataSet dataSet = ExecuteQuery(SFDB_Table_Files.selectCICOQuery, new DbParameter[]
			{
			});
			bool hasTable = dataSet.Tables.Count > 0;
			if (hasTable)
			{
				foreach (DataRow row in dataSet.Tables[0].Rows)
				{
					// A row that fails to convert is skipped, so one bad row does not stop the
					// migration.
					try
					{
						global::System.String path = (row[0] is global::System.DBNull) ? "" : row[0].ToString();
						global::System.Nullable<global::System.DateTime> expiration = (!(row[1] is global::System.DBNull)) ? new global::System.Nullable<global::System.DateTime>(new global::System.DateTime(global::System.Convert.ToInt64(row[1]), global::System.DateTimeKind.Utc)) : null;
						global::System.Nullable<SFCheckedOutState> state = (!(row[2] is global::System.DBNull)) ? new global::System.Nullable<SFCheckedOutState>((SFCheckedOutState)global::System.Convert.ToInt32(row[2])) : null;
						// lockId is empty when the result has no fourth column or that value is
						// null.
						global::System.String lockId = (row.Table.Columns.Count < 4 || row[3] is global::System.DBNull) ? "" : row[3].ToString();
						// Only rows with a path, a checked-out state other than NotCheckedOut and
						// an expiration date are carried over.
						if (!global::System.String.IsNullOrEmpty(path) && state.HasValue && state != SFCheckedOutState.NotCheckedOut && expiration != null)
						{
							var item = new CheckedOutFile(path, expiration.Value, state == SFCheckedOutState.CheckedoutBySelf, lockId);
							list.Add(item);
						}
					}
					catch
					{
					}
				}
			}

			// The CICO table is built with the same case-sensitivity setting and disposed once the
			// rows are added.
			using (var sFDB_Table_CICO = new SFDB_Table_CICO(FileSystemCaseSensitive))
			{
				sFDB_Table_CICO.Add(list);
			}
		}
		/// <summary>
		/// In a table built by CreateEmptyTable, if newPath already has a row, the REPLACE conflict
		/// rule drops that row during the update.
		/// </summary>
		public void ChangeFilePath(global::System.String oldPath, global::System.String newPath)
		{
			global::System.String sql = "update Files set FilePath=@newPath where FilePath=@oldPath";
			ExecuteNonQuery(sql, new DbParameter[]{
						new DbParameter( "@newPath",  DbType.String, newPath),
						new DbParameter( "@oldPath",  DbType.String, oldPath)
				});
		}
		/// <summary>
		/// The subquery selects the 100 newest error-free paths. The outer condition on ErrorCode
		/// keeps failed rows out of the delete.
		/// </summary>
		private static string pruneQuery = "DELETE FROM Files WHERE FilePath NOT IN (SELECT FilePath FROM Files WHERE ErrorCode = " + (int)FileErrorCode.NoErrors + " ORDER BY ActionDateTicks DESC LIMIT 100) AND ErrorCode = " + (int)FileErrorCode.NoErrors;
		private static string addSyncedFileQuery = string.Concat(new string[]
		{
			"INSERT OR IGNORE INTO Files (",
			"FilePath, ",
			"ActionDateTicks, ",
			"Creator, ",
			"CreatedBySelf, ",
			"ErrorCode) ",
			"VALUES ( ",
			"@FILEPATH, @TICKS, @CREATOR, @CREATED_BY_SELF, " + (int)FileErrorCode.NoErrors + ")"
		});
		/// <summary>
		/// Failed rows get ActionDateTicks 0, an empty creator and CreatedBySelf 1.
		/// </summary>
		private static string addErroredFileQuery = string.Concat(new string[]
		{
			"INSERT OR IGNORE INTO Files (",
			"FilePath, ",
			"ActionDateTicks, ",
			"Creator, ",
			"CreatedBySelf, ",
			"ErrorCode) ",
			"VALUES ( ",
			"@FILEPATH, 0, '', 1, @CODE)"
		});
		private static string removeSyncedFileQuery = "DELETE FROM Files WHERE FilePath = @FILEPATH AND ErrorCode = " + (int)FileErrorCode.NoErrors;
		private static string selectCICOQuery = "SELECT FilePath, COExpirationDateTicks, CheckedOut FROM Files";
	}
}
