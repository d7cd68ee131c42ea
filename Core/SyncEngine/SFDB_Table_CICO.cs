using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using JalvaRa.Diagnostics;
using JalvaRa.SQLite;
using JalvaRa.SyncEngine.Dashboard;

namespace JalvaRa.SyncEngine
{
    /// <summary>
    /// Keeps the checked-out files, one row per path; a row added for a stored path replaces it.
    /// </summary>
    public class SFDB_Table_CICO : SFPrimeGlobal
    {
        public const string CICOTableName = "CICO";

        private const string SelectQuery = "SELECT FilePath, COExpirationDateTicks, CheckedOutBySelf, LockId FROM CICO";
        private const string AddQuery = "INSERT INTO CICO (FilePath, COExpirationDateTicks, CheckedOutBySelf, LockId) "
                                        + "VALUES (@FILEPATH, @EXPIRATION_TICKS, @BY_SELF, @LOCK_ID)";
        /// <summary>
        /// The WHERE clause uses the column's collation, so in a case-insensitive table any casing
        /// of the path matches.
        /// </summary>
        private const string RemoveQuery = "DELETE FROM CICO WHERE FilePath = @FILEPATH";
        private const string RenameQuery = "UPDATE CICO SET FilePath = @NEWPATH WHERE FilePath = @OLDPATH";

        private readonly bool _fileSystemCaseSensitive;

        public SFDB_Table_CICO(bool fileSystemCaseSensitive)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fileSystemCaseSensitive = fileSystemCaseSensitive;
            try
            {
                if (SqlDb != null && !SqlDb.TableExists(CICOTableName))
                {
                    CreateEmptyTable();
                }
            }
            finally
            {
                trace.Exit();
            }
        }

        public List<CheckedOutFile> GetCheckedOutFiles()
        {
            var result = new List<CheckedOutFile>();
            var dataSet = ExecuteQuery(SelectQuery);
            if (dataSet.Tables.Count > 0)
            {
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    // Columns follow the order of SelectQuery. Ticks come back as UTC, matching
                    // the CheckoutExpiresAtUtc.Ticks that Add stores. A NULL LockId reads as null.
                    result.Add(new CheckedOutFile(row[0].ToString(),
                        new DateTime(Convert.ToInt64(row[1]), DateTimeKind.Utc),
                        Convert.ToInt32(row[2]) != 0,
                        row[3] is DBNull ? null : row[3].ToString()));
                }
            }

            return result;
        }

        public void Add(IEnumerable<CheckedOutFile> checkedOutFiles)
        {
            ExecuteNonQueries(AddQuery, checkedOutFiles, obj =>
            {
                var file = (CheckedOutFile)obj;
                return new[]
                {
                    new DbParameter("@FILEPATH", DbType.String, file.LocalPath),
                    new DbParameter("@EXPIRATION_TICKS", DbType.Int64, file.CheckoutExpiresAtUtc.Ticks),
                    new DbParameter("@BY_SELF", DbType.Int32, file.CheckedOutBySelf ? 1 : 0),
                    new DbParameter("@LOCK_ID", DbType.String, file.LockId)
                };
            });
        }

        public void Remove(IEnumerable<CheckedOutFile> checkedOutFiles)
        {
            ExecuteNonQueries(RemoveQuery, checkedOutFiles, obj => new[]
            {
                new DbParameter("@FILEPATH", DbType.String, ((CheckedOutFile)obj).LocalPath)
            });
        }

        public void ChangeFilePath(string oldPath, string newPath)
        {
            // The table's ON CONFLICT REPLACE applies to this UPDATE too: if newPath already has a
            // row, that row is deleted. An oldPath with no row changes nothing.
            ExecuteNonQuery(RenameQuery,
                new DbParameter("@NEWPATH", DbType.String, newPath),
                new DbParameter("@OLDPATH", DbType.String, oldPath));
        }

        private void CreateEmptyTable()
        {
            // Paths compare as the file system does.
            var collation = _fileSystemCaseSensitive ? "" : " COLLATE NOCASE";
            // The collation is fixed when the table is created. IF NOT EXISTS keeps an existing
            // table's collation even after the setting changes. NOCASE folds only ASCII letters.
            SqlDb.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [CICO] ([FilePath] TEXT" + collation
                                  + " PRIMARY KEY ON CONFLICT REPLACE, [COExpirationDateTicks] INTEGER, "
                                  + "[CheckedOutBySelf] INTEGER, [LockId] TEXT)");
        }
    }
}
