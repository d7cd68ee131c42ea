/*
 * Keeps a SQLite record of synced files and folders in two tables, PrimeFiles and PrimeFolders,
 * where each row points at its parent folder's UID and root folders have a null parent. The
 * constructor creates or upgrades the schema. The Select methods map result rows to SFPrimeFile
 * and SFPrimeFolder objects by column position. The write methods choose insert or update by
 * whether the entry already has a Uid, then re-read the stored row and pass it through a shared
 * validator that only logs mismatches. PrimeDbPersistWriter exposes the delete, write and
 * root-path operations as a PersistWriter by forwarding them to one SFPrimeDatabase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;
using JalvaRa.Diagnostics;
using System.Collections;
using JalvaRa.SQLite;
using System.Security.Cryptography;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan.PrimeStorage
{
    class SFPrimeDatabase : SFPrimeGlobal
    {
        /// <summary>
        /// One validator instance is shared by every SFPrimeDatabase. It is reached only through
        /// ValidateFilesMatch and ValidateFoldersMatch, which catch its exceptions.
        /// </summary>
        static SFPrimeValidator _primeValidator = new SFPrimeValidator();

        private const string FilesTableName = "PrimeFiles";
        private const string FoldersTableName = "PrimeFolders";

        /// <summary>
        /// The flag takes effect only when a table is created here, where it decides whether
        /// FileName gets NOCASE collation. Tables that already exist keep the collation they were
        /// created with.
        /// </summary>
        public SFPrimeDatabase(bool fileSystemCaseSensitive = false)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.session);
            try
            {
                if (!SqlDb.TableExists(FilesTableName))
                {
                    CreateFilesTable(SqlDb, fileSystemCaseSensitive);
                }

                // Automatically upgrade column count by 1
                if (!SqlDb.ColumnExists(FilesTableName, "StreamId"))
                {
                    // Older PrimeFiles tables lack StreamId. ALTER TABLE appends it as the last
                    // column, which after the other eight columns of CreateFilesTable is the index
                    // 8 that ConvertDataRowToFile reads.
                    ExecuteNonQuery(string.Format("alter table {0} add StreamId text null", FilesTableName));
                }

                if (!SqlDb.TableExists(FoldersTableName))
                {
                    CreateFoldersTable(SqlDb, fileSystemCaseSensitive);
                }
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Column order matters because ConvertDataRowToFolder reads by index: UID 0, Id 1,
        /// ParentUniqueId 2, FileName 3, LocalDate 4, ProgenyEditDate 6. UID is an INTEGER PRIMARY
        /// KEY, so SQLite assigns it as the rowid. When foreign keys are enabled on the connection,
        /// deleting a folder also deletes its descendant folders.
        /// </summary>
        private static void CreateFoldersTable(SQLiteDatabase sqLite, bool isCaseSensitive)
        {
            sqLite.ExecuteNonQuery("CREATE TABLE [" + FoldersTableName + "] ([UID] INTEGER PRIMARY KEY, [Id] TEXT NULL, [ParentUniqueId] INTEGER, [FileName] TEXT" +
                (isCaseSensitive ? "" : " COLLATE NOCASE") +
                ", [LocalDate] INTEGER, [RemoteDate] INTEGER, [ProgenyEditDate] INTEGER, [FileCount] INTEGER, FOREIGN KEY(ParentUniqueId) REFERENCES PrimeFolders(UID) ON DELETE CASCADE)");
        }

        /// <summary>
        /// ConvertDataRowToFile depends on this order: UID 0, Id 1, ParentUniqueId 2, FileName 3,
        /// FileSizeBytes 4, Hash 5, LocalDate 6, StreamId 8. RemoteDate at 7 is not read. Files
        /// reference PrimeFolders, so with foreign key enforcement on, deleting a folder removes
        /// its files.
        /// </summary>
        private static void CreateFilesTable(SQLiteDatabase sqLite, bool isCaseSensitive)
        {
            sqLite.ExecuteNonQuery("CREATE TABLE [" + FilesTableName + "] ([UID] INTEGER PRIMARY KEY, [Id] TEXT NULL, [ParentUniqueId] INTEGER, [FileName] TEXT" +
                (isCaseSensitive ? "" : " COLLATE NOCASE") +
                ", [FileSizeBytes] BIGINT, [Hash] TEXT NULL, [LocalDate] INTEGER, [RemoteDate] INTEGER, [StreamId] TEXT NULL, FOREIGN KEY(ParentUniqueId) REFERENCES PrimeFolders(UID) ON DELETE CASCADE)");
        }

        /// <summary>
        /// A null parent switches the clause to IS NULL, since = NULL never matches in SQL. The
        /// parameter is still passed in that case but goes unused.
        /// </summary>
        public IList<SFPrimeFile> SelectFiles(ulong? parentUniqueId)
        {
            var result = ExecuteQuery(
                "SELECT * FROM PrimeFiles WHERE ParentUniqueId " +
                (parentUniqueId.HasValue == false ? "IS NULL" : "= @parentUniqueId"),
                new DbParameter("@parentUniqueId", DbType.UInt64, parentUniqueId));
            // When the query yields no result table, an empty list is returned rather than null.
            if (result.Tables.Count > 0)
            {
                return (from DataRow dr in result.Tables[0].Rows select ConvertDataRowToFile(dr)).ToList();
            }

            return new List<SFPrimeFile>();
        }

        /// <summary>
        /// DBNull.ToString() gives an empty string, so a NULL Id, Hash or StreamId comes back as
        /// "". Size and LocalDate go through Convert.ToInt64, which throws InvalidCastException on
        /// DBNull, so those columns must be filled; the insert and update methods here always write
        /// both.
        /// </summary>
        private SFPrimeFile ConvertDataRowToFile(DataRow dr)
        {
            return new SFPrimeFile(Convert.ToUInt64(dr[0]), dr[1].ToString(), ToUInt64OrNull(dr[2]), dr[3].ToString(),
                Convert.ToInt64(dr[4]), dr[5].ToString(), Convert.ToInt64(dr[6]), dr[8].ToString());
        }

        /// <summary>
        /// Unlike SelectFiles, this has no null case; root folders are read with
        /// SelectJobRootFolders instead.
        /// </summary>
        public IList<SFPrimeFolder> SelectFolders(ulong parentUniqueId)
        {
            var result = ExecuteQuery(
                "SELECT * FROM PrimeFolders WHERE ParentUniqueId = @parentUniqueId",
                new DbParameter("parentUniqueId", DbType.UInt64, parentUniqueId));
            if (result.Tables.Count > 0)
            {
                return (from DataRow dr in result.Tables[0].Rows select ConvertDataRowToFolder(dr)).ToList();
            }

            return new List<SFPrimeFolder>();
        }

        /// <summary>
        /// Root folders are the rows whose ParentUniqueId is NULL, which is how InsertFolder stores
        /// a folder that has no parent.
        /// </summary>
        public IList<SFPrimeFolder> SelectJobRootFolders()
        {
            var result = ExecuteQuery(
                "SELECT * FROM PrimeFolders WHERE ParentUniqueId IS NULL");
            if (result.Tables.Count > 0)
            {
                return (from DataRow dr in result.Tables[0].Rows select ConvertDataRowToFolder(dr)).ToList();
            }

            return new List<SFPrimeFolder>();
        }

        public IList<SFPrimeFile> SelectAllFiles()
        {
            return SelectAll(FilesTableName, row => ConvertDataRowToFile(row));
        }

        public IList<SFPrimeFolder> SelectAllFolders()
        {
            return SelectAll(FoldersTableName, row => ConvertDataRowToFolder(row));
        }

        /// <summary>
        /// Shared by SelectAllFiles and SelectAllFolders. The tableName is formatted straight into
        /// the SQL, and here it is only ever fed the two table-name constants.
        /// </summary>
        private IList<T> SelectAll<T>(string tableName, Func<DataRow, T> map)
        {
            var result = ExecuteQuery(string.Format("select * from {0}", tableName));
            if (result.Tables.Count == 0)
            {
                return new List<T>();
            }

            return result.Tables[0].Rows.Cast<DataRow>().Select(map).ToList();
        }

        /// <summary>
        /// Missing date columns become 0 instead of null. Index 6 is ProgenyEditDate and index 4 is
        /// LocalDate. ToUInt64OrNull throws on a negative stored value. RemoteDate (5) and
        /// FileCount (7) are not read.
        /// </summary>
        private SFPrimeFolder ConvertDataRowToFolder(DataRow dr)
        {
            return new SFPrimeFolder(
                Convert.ToUInt64(dr[0]),
                dr[1].ToString(),
                ToUInt64OrNull(dr[2]),
                dr[3].ToString(),
                (long)(ToUInt64OrNull(dr[6]) ?? 0),
                (long)(ToUInt64OrNull(dr[4]) ?? 0));
        }

        /// <summary>
        /// Removes one file row by primary key. A uid that doesn't exist affects no rows and raises
        /// nothing.
        /// </summary>
        public void DeleteFile(ulong uid)
        {
            ExecuteNonQuery("DELETE FROM PrimeFiles WHERE uid = @uid ", new DbParameter("@uid", DbType.UInt64, uid));
        }

        /// <summary>
        /// Only Id, FileName, size, Hash, LocalDate and StreamId are rewritten. ParentUniqueId and
        /// RemoteDate stay as stored, so this cannot move a file to another folder. Zero rows
        /// affected means the uid was not found; the cause is logged and an exception thrown.
        /// </summary>
        SFPrimeFile UpdateFile(SFPrimeFile file)
        {
            if (!file.Uid.HasValue)
            {
                throw new Exception("Can't update new record");
            }
            string updateQuery = "update PrimeFiles set Id=@id,FileName=@name,FileSizeBytes=@size,Hash=@hash,LocalDate=@lastModifiedUtcTicks, StreamId=@streamid where UID=@uid";
            if (ExecuteNonQuery(updateQuery,
                new DbParameter("@uid", DbType.UInt64, file.Uid.Value),
                new DbParameter("@id", DbType.String, file.ID),
                new DbParameter("@name", DbType.String, file.FileName),
                new DbParameter("@size", DbType.Int64, file.FileSizeBytes),
                new DbParameter("@hash", DbType.String, file.Hash),
                new DbParameter("@lastModifiedUtcTicks", DbType.Int64, file.LocalDateUtcTicks),
                new DbParameter("@streamid", DbType.String, file.StreamId ?? "")) < 1)
            {
                LogRowsAffectedFail(file);
                throw new Exception("Failed to insert prime entry for file: " + file.FileName);
            }
            // Re-reading by UID returns the row as SQLite stored it, including a null StreamId
            // stored as "". That row, not the input, is what the caller gets back.
            DataSet ds = ExecuteQuery("select * from PrimeFiles where UID=@uid", new DbParameter("@uid", DbType.UInt64, file.Uid.Value));
            
            // verify that the file update occurred correctly.
            SFPrimeFile inserted = ConvertDataRowToFile(ds.Tables[0].Rows[0]);
            // Validation errors are only logged, so a mismatch still returns the stored row.
            ValidateFilesMatch(file, inserted);

            return inserted;
        }

        /// <summary>
        /// Rewrites Id, FileName, LocalDate and ProgenyEditDate only; parent, RemoteDate and
        /// FileCount are untouched. The flow mirrors UpdateFile: throw on zero rows, re-read by
        /// UID, validate, then return the stored row.
        /// </summary>
        private SFPrimeFolder UpdateFolder(SFPrimeFolder folder)
        {
            if (!folder.Uid.HasValue)
            {
                throw new Exception("Can't update new record");
            }
            string updateQuery = "update PrimeFolders set Id=@id,FileName=@name,LocalDate=@localCreateDateUtcTicks,ProgenyEditDate=@progenyEditDateUtcTicks where UID=@uid";
            if (ExecuteNonQuery(updateQuery,
                new DbParameter("@uid", DbType.UInt64, folder.Uid.Value),
                new DbParameter("@id", DbType.String, folder.ID),
                new DbParameter("@name", DbType.String, folder.FileName),
                new DbParameter("@localCreateDateUtcTicks", DbType.UInt64, folder.LocalCreateDateUtcTicks),
                new DbParameter("@progenyEditDateUtcTicks", DbType.Int64, folder.ProgenyEditDateUtcTicks)) < 1)
            {
                LogRowsAffectedFail(folder);
                throw new Exception("Failed to insert prime entry for folder: " + folder.FileName);
            }
            DataSet ds = ExecuteQuery("select * from PrimeFolders where UID=@uid", new DbParameter("@uid", DbType.UInt64, folder.Uid.Value));

            // verify that the folder update occurred correctly.
            SFPrimeFolder inserted = ConvertDataRowToFolder(ds.Tables[0].Rows[0]);
            ValidateFoldersMatch(folder, inserted);

            return inserted;
        }

        /// <summary>
        /// A new file must have no Uid, because SQLite assigns it, and must have a parent folder.
        /// RemoteDate is left NULL.
        /// </summary>
        SFPrimeFile InsertFile(SFPrimeFile file)
        {
            if (file.Uid.HasValue)
            {
                throw new Exception("Can't insert existing record");
            }
            if (!file.ParentUniqueId.HasValue)
            {
                throw new Exception("Can't insert file without parent");
            }
            string insertQuery = "insert into PrimeFiles (ParentUniqueId, Id, FileName, FileSizeBytes, Hash, LocalDate, StreamId) values (@parentuid, @id, @name, @size, @hash, @lastModifiedUtcTicks, @streamId)";
            if (ExecuteNonQuery(insertQuery,
                new DbParameter("@parentuid", DbType.UInt64, file.ParentUniqueId.Value),
                new DbParameter("@id", DbType.String, file.ID),
                new DbParameter("@name", DbType.String, file.FileName),
                new DbParameter("@size", DbType.Int64, file.FileSizeBytes),
                new DbParameter("@hash", DbType.String, file.Hash),
                new DbParameter("@lastModifiedUtcTicks", DbType.Int64, file.LocalDateUtcTicks),
                new DbParameter("@streamId", DbType.String, file.StreamId ?? "")) < 1)
            {
                LogRowsAffectedFail(file);
                throw new Exception("Failed to insert prime entry for file: " + file.FileName);
            }
            // last_insert_rowid() is per connection, so this fetches the row just written as long
            // as nothing else inserts on the same connection in between. UID aliases rowid, so the
            // returned file carries its new Uid.
            DataSet ds = ExecuteQuery("select * from PrimeFiles where rowid=last_insert_rowid()");

            // verify that the file insert occurred correctly.
            SFPrimeFile inserted = ConvertDataRowToFile(ds.Tables[0].Rows[0]);
            ValidateFilesMatch(file, inserted);

            return inserted;
        }

        /// <summary>
        /// Unlike InsertFile, a missing parent is allowed here and stored as NULL. That makes the
        /// row a root folder, visible to SelectJobRootFolders and SelectRootFolder.
        /// </summary>
        SFPrimeFolder InsertFolder(SFPrimeFolder folder)
        {
            if (folder.Uid.HasValue)
            {
                throw new Exception("Can't insert existing record");
            }
            string insertQuery = "insert into PrimeFolders (ParentUniqueId, Id, FileName, LocalDate, ProgenyEditDate) values (@parentuid, @id, @name, @localCreateDateUtcTicks, @progenyEditDateUtcTicks)";
            if (ExecuteNonQuery(insertQuery,
                new DbParameter("@parentuid", DbType.UInt64, folder.ParentUniqueId.HasValue ? (object)folder.ParentUniqueId.Value : DBNull.Value),
                new DbParameter("@id", DbType.String, folder.ID),
                new DbParameter("@name", DbType.String, folder.FileName),
                new DbParameter("@localCreateDateUtcTicks", DbType.UInt64, folder.LocalCreateDateUtcTicks),
                new DbParameter("@progenyEditDateUtcTicks", DbType.Int64, folder.ProgenyEditDateUtcTicks)) < 1)
            {
                LogRowsAffectedFail(folder);
                throw new Exception("Failed to insert prime entry for folder: " + folder.FileName);
            }
            DataSet ds = ExecuteQuery("select * from PrimeFolders where rowid=last_insert_rowid()");

            // verify that the folder insert occurred correctly.
            SFPrimeFolder inserted = ConvertDataRowToFolder(ds.Tables[0].Rows[0]);
            ValidateFoldersMatch(folder, inserted);

            return inserted;
        }

        /// <summary>
        /// Dispatches on the runtime type, and any other subtype throws. A null argument fails both
        /// type tests and reaches GetType(), which raises NullReferenceException.
        /// </summary>
        public SfPrimeFileSystemEntry UpdateOrInsert(SfPrimeFileSystemEntry fileOrFolder)
        {
            if (fileOrFolder is SFPrimeFile)
            {
                return UpdateOrInsertFile(fileOrFolder as SFPrimeFile);
            }
            if (fileOrFolder is SFPrimeFolder)
            {
                return UpdateOrInsertFolder(fileOrFolder as SFPrimeFolder);
            }
            throw new Exception(string.Format("Unexpected prime entry type {0}", fileOrFolder.GetType().Name));
        }

        /// <summary>
        /// A Uid means the row already exists. For example, a file read by SelectFiles has one and
        /// is updated, while a freshly built file without a Uid is inserted.
        /// </summary>
        public SFPrimeFile UpdateOrInsertFile(SFPrimeFile file)
        {
            if (file.Uid.HasValue)
            {
                return UpdateFile(file);
            }
            return InsertFile(file);
        }

        public SFPrimeFolder UpdateOrInsertFolder(SFPrimeFolder folder)
        {
            if (folder.Uid.HasValue)
            {
                return UpdateFolder(folder);
            }
            return InsertFolder(folder);
        }

        /// <summary>
        /// Deletes a folder row. Its child rows go with it only when SQLite foreign key enforcement
        /// is on for the connection.
        /// </summary>
        public void DeleteFolder(ulong uid)
        {
            ExecuteNonQuery("DELETE FROM PrimeFolders WHERE uid = @uid ", new DbParameter("@uid", DbType.UInt64, uid));
        }

        /// <summary>
        /// Replaces any root with the same folder id and local path, so the caller always gets a
        /// fresh UID. Children of the old root are dropped if cascades are enforced.
        /// </summary>
        public ulong InsertNewRootFolder(string meldaRixFolderId, string localPath)
        {
            ulong? id = SelectRootFolder(meldaRixFolderId, localPath);
            if (id.HasValue)
            {
                this.DeleteFolder(id.Value);
            }
            ulong? insertedId = InsertRootFolder(meldaRixFolderId, localPath).Uid;
            if (!insertedId.HasValue)
            {
                throw new Exception("Unable to insert root folder row");
            }
            return insertedId.Value;
        }

        /// <summary>
        /// Unlike InsertNewRootFolder, this keeps an existing matching root and its UID, inserting
        /// only when none exists.
        /// </summary>
        public ulong SelectOrInsertRootFolder(string meldaRixFolderId, string localPath)
        {
            ulong? id = SelectRootFolder(meldaRixFolderId, localPath);
            if (!id.HasValue)
            {
                id = InsertRootFolder(meldaRixFolderId, localPath).Uid;
            }
            if (!id.HasValue)
            {
                throw new Exception("Unable to insert root folder row");
            }
            return id.Value;
        }

        /// <summary>
        /// Both Id and FileName must match; FileName holds the local path and compares
        /// case-insensitively when the table was created with NOCASE. If there are duplicates, the
        /// first returned row wins.
        /// </summary>
        private ulong? SelectRootFolder(string meldaRixFolderId, string localPath)
        {
            string query = "select * from PrimeFolders where ParentUniqueId is null and Id=@id and FileName=@filename";
            DataSet selectResults = ExecuteQuery(query,
                new DbParameter("@id", DbType.String, meldaRixFolderId),
                new DbParameter("@filename", DbType.String, localPath));
            if (selectResults.Tables.Count > 0)
            {
                if (selectResults.Tables[0].Rows.Count > 0)
                {
                    return ConvertDataRowToFolder(selectResults.Tables[0].Rows[0]).Uid;
                }
            }
            return null;
        }

        /// <summary>
        /// The root is built as a DirectoryEntry4 with the folder id as ID and the local path as
        /// FileName, then stored through InsertFolder, so it passes the same write-back validation.
        /// </summary>
        private SFPrimeFolder InsertRootFolder(string meldaRixFolderId, string localPath)
        {
            var sfRootFolder = new Services.DirectoryEntry4()
            {
                ID = meldaRixFolderId,
                FileName = localPath,
                ProgenyEditDateUtcTicks = 0,
            };
            return InsertFolder(new SFPrimeFolder(sfRootFolder, 0));
        }

        /// <summary>
        /// Exactly one row must change. UID is the primary key, so 0 rows affected means the uid is
        /// unknown, which triggers the exception.
        /// </summary>
        public void SetRootPath(ulong rootUID, string path)
        {
            const string query = "update PrimeFolders set filename=@filename where uid=@uid";
            int affected = ExecuteNonQuery(query,
                new DbParameter("@filename", DbType.String, path),
                new DbParameter("@uid", DbType.UInt64, rootUID));
            if (affected != 1)
            {
                throw new Exception(string.Format("SetRootPath updated {0} rows", affected));
            }
        }

        /// <summary>
        /// Maps null or SQL NULL (DBNull) to null and converts anything else; for example, a long
        /// 42 becomes 42UL. Convert.ToUInt64 throws OverflowException for negative values.
        /// </summary>
        public static ulong? ToUInt64OrNull(object value)
        {
            if (value == null || Convert.IsDBNull(value))
            {
                return null;
            }
            return Convert.ToUInt64(value);
        }

        /// <summary>
        /// Called after a write reported zero rows. For an update, it re-reads the row by uid and
        /// logs either that the row is gone or the differences found by validation. An insert has
        /// no uid, so only the first error is logged.
        /// </summary>
        void LogRowsAffectedFail(SFPrimeFile prime)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.session);

            ft.Error("Failed to write {0} 0 rows affected", prime);
            if (prime.Uid.HasValue)
            {
                DataSet ds = ExecuteQuery(string.Format("select * from {0} where uid={1}", FilesTableName, prime.Uid));
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    ft.Error("No record with uid {0}", prime.Uid);
                }
                else
                {
                    SFPrimeFile syncDbRow = ConvertDataRowToFile(ds.Tables[0].Rows[0]);
                    ValidateFilesMatch(prime, syncDbRow);
                }
            }

            ft.Exit();
        }
        /// <summary>
        /// Folder counterpart of the file overload: it reads PrimeFolders and validates folders.
        /// </summary>
        void LogRowsAffectedFail(SFPrimeFolder prime)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.session);

            ft.Error("Failed to write {0} 0 rows affected", prime);
            if (prime.Uid.HasValue)
            {
                DataSet ds = ExecuteQuery(string.Format("select * from {0} where uid={1}", FoldersTableName, prime.Uid));
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    ft.Error("No record with uid {0}", prime.Uid);
                }
                else
                {
                    SFPrimeFolder syncDbRow = ConvertDataRowToFolder(ds.Tables[0].Rows[0]);
                    ValidateFoldersMatch(prime, syncDbRow);
                }
            }

            ft.Exit();
        }

        /// <summary>
        /// Catches every exception from the validator and logs its message at error level, so
        /// callers never see validation failures.
        /// </summary>
        private void ValidateFilesMatch(SFPrimeFile original, SFPrimeFile dbEntry)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.operation);
            try
            {
                _primeValidator.ValidateFilesMatch(original, dbEntry);
            }
            catch (Exception e)
            {
                ft.Log(FunctionTraceLevel.error, "Prime file validation failed, message: {0}", e.Message);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Same catch-and-log behavior as ValidateFilesMatch, applied to folders.
        /// </summary>
        private void ValidateFoldersMatch(SFPrimeFolder original, SFPrimeFolder dbEntry)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.operation);
            try
            {
                _primeValidator.ValidateFoldersMatch(original, dbEntry);
            }
            catch (Exception e)
            {
                ft.Log(FunctionTraceLevel.error, "Prime folder validation failed, message: {0}", e.Message);
            }
            finally
            {
                ft.Exit();
            }
        }
    }

    /// <summary>
    /// Forwards each call unchanged to the SFPrimeDatabase given at construction. It adds no
    /// checks, so the database's exceptions pass straight through.
    /// </summary>
    class PrimeDbPersistWriter : PersistWriter
    {
        private readonly SFPrimeDatabase db;
        public PrimeDbPersistWriter(SFPrimeDatabase db)
        {
            this.db = db;
        }

        #region IPersistWriter

        public void DeleteFile(ulong fileUID)
        {
            db.DeleteFile(fileUID);
        }

        public void DeleteFolder(ulong folderUID)
        {
            db.DeleteFolder(folderUID);
        }

        /// <summary>
        /// Returns the row as re-read after the write, which carries the assigned Uid on insert.
        /// </summary>
        public SfPrimeFileSystemEntry UpdateOrInsert(SfPrimeFileSystemEntry primeFileOrFolder)
        {
            return db.UpdateOrInsert(primeFileOrFolder);
        }

        public void SetRootPath(ulong rootUID, string path)
        {
            db.SetRootPath(rootUID, path);
        }

        #endregion IPersistWriter
    }
}
