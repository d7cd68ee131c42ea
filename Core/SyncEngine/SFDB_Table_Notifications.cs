/*
 * Stores user notifications in the Notifications table of the database that SFPrimeGlobal opens.
 * The constructor creates the table and its unique index when the table is missing. When an
 * existing table is being upgraded, it adds the ViewedDateTicks column instead. Reads return every
 * row newest first, rebuilt as Notification objects. Inserts, removals and viewed-time updates go
 * through ExecuteNonQueries, which takes one parameter set per notification from a delegate.
 * Removal and updates match a row by path or by item ID, while renames match by path only.
 */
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
    /// Keeps user notifications. The unique index on (ItemPath, NotificationCode) lets each path
    /// hold one notification of each code.
    /// </summary>
    public class SFDB_Table_Notifications : SFPrimeGlobal
    {
        public const string NotificationsTableName = "Notifications";

        /// <summary>
        /// GetNotifications reads row[0] to row[4] by position, so this column order must not
        /// change.
        /// </summary>
        private static string getNotificationsQuery = "SELECT ItemPath, ItemID, NotificationCode, ActionDateTicks, ViewedDateTicks FROM Notifications ORDER BY ActionDateTicks Desc";

        /// <summary>
        /// INSERT OR IGNORE skips a notification whose path and code are already stored, so its
        /// original time and viewed state stay as they were.
        /// </summary>
        private static string addNotificationsQuery = "INSERT OR IGNORE INTO Notifications ("
                                                      + "ItemPath, ItemID, NotificationCode, ActionDateTicks) VALUES ( "
                                                      + "@ITEM_PATH, @ITEM_ID, @CODE, @ACTION_TICKS"
                                                      + ")";
        /// <summary>
        /// Matches on path or item ID, so one call can remove every notification for the same item,
        /// even across renames.
        /// </summary>
        private static string removeNotificationsQuery = "DELETE FROM Notifications WHERE ItemPath = @ITEM_PATH OR ItemID = @ITEM_ID";
        /// <summary>
        /// Matches by path or ID in the same way as removal, so every notification for the item
        /// gets the same viewed time.
        /// </summary>
        private static string updateNotificationsQuery = "UPDATE Notifications SET ViewedDateTicks = @VIEWED_TICKS "
                                                      + "WHERE ItemPath = @ITEM_PATH OR ItemID = @ITEM_ID";

        public SFDB_Table_Notifications()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // The finally block makes trace.Exit run even when table creation or the upgrade
            // throws.
            try
            {
                // A freshly created table already has ViewedDateTicks, so the upgrade steps are
                // for tables that already exist.
                if (SqlDb != null && !SqlDb.TableExists(NotificationsTableName))
                {
                    CreateEmptyTable();
                }
                else
                {
                    if (isUpgradingDb)
                    {
                        // Before version 5 there was no viewed time, so every existing row is set
                        // to 0, not NULL.
                        if (SFDB_VersionInDisk < 5)
                        {
                            if (!SqlDb.ColumnExists(NotificationsTableName, "ViewedDateTicks"))
                            {
                                SqlDb.ExecuteNonQuery("alter table [Notifications] add [ViewedDateTicks] INTEGER");
                            }
                            else
                            {
                                trace.Error(string.Format("Unexpected column 'ViewedDateTicks'"));
                            }

                            // This runs whether the column was just added or was already there, so
                            // it overwrites any viewed times stored before the upgrade.
                            SqlDb.ExecuteNonQuery("UPDATE Notifications set ViewedDateTicks = " + 0);
                        }
                    }
                }

            }
            finally
            {
                trace.Exit();
            }
        }

        private void CreateEmptyTable()
        {
            if (SqlDb != null)
            {
                // RowID is filled in automatically and no query here reads it. Rows are found by
                // ItemPath and ItemID instead.
                string CreateFilesTable = "CREATE TABLE IF NOT EXISTS [Notifications] ("
                                          + "[RowID] INTEGER PRIMARY KEY AUTOINCREMENT, "
                                          + "[ItemPath] TEXT, "
                                          + "[ItemID] TEXT, "
                                          + "[NotificationCode] INTEGER, "
                                          + "[ActionDateTicks] INTEGER, "
                                          + "[ViewedDateTicks] INTEGER"
                                          + ")";
                SqlDb.ExecuteNonQuery(CreateFilesTable);
                
                // INSERT OR IGNORE in addNotificationsQuery only skips duplicates because this
                // unique index makes them conflict. Without it, the same path and code would be
                // stored again.
                string CreateNotificationsUniqueIndex = "CREATE UNIQUE INDEX IF NOT EXISTS ItemPath_Notif_UniqueIndex ON Notifications(ItemPath, NotificationCode)";
                SqlDb.ExecuteNonQuery(CreateNotificationsUniqueIndex);
            }
        }

        /// <summary>
        /// Returns all stored notifications, not only unviewed ones, ordered newest first by
        /// ActionDateTicks.
        /// </summary>
        public IEnumerable<Notification> GetNotifications()
        {
            var resultList = new List<Notification>();
            var resultSet = ExecuteQuery(getNotificationsQuery);
            // A query that returns no table yields an empty list, not an exception.
            if (resultSet.Tables.Count > 0)
            {
                foreach (System.Data.DataRow row in resultSet.Tables[0].Rows)
                {
                    // Enum.ToObject turns the stored integer into a NotificationCode without
                    // checking that it is a named member, so unknown codes are still returned.
                    var newNotif = new Notification(row[0].ToString(), row[1].ToString(),
                               (NotificationCode)Enum.ToObject(typeof(NotificationCode),
                                                               Convert.ToInt32(row[2])),
                               new DateTime(Convert.ToInt64(row[3]), DateTimeKind.Utc));

                    // A NULL viewed value reads as an empty string and leaves ViewedAtUtc unset. A
                    // stored 0 gives a viewed time at tick 0.
                    if (!string.IsNullOrEmpty(row[4].ToString()))
                    {
                        newNotif.ViewedAtUtc = new DateTime(Convert.ToInt64(row[4]), DateTimeKind.Utc);
                    }

                    resultList.Add(newNotif);
                }
            }
            return resultList;
        }

        internal void AddNotifications(IEnumerable<Notification> addedNotifications)
        {
            // ViewedDateTicks is not part of the insert, so a new row stores NULL there and reads
            // back with ViewedAtUtc unset.
            ExecuteNonQueries(addNotificationsQuery, addedNotifications, (obj) =>
            {
                var notif = obj as Notification;

                return new DbParameter[]
                {
                    new DbParameter("@ITEM_ID", DbType.String, notif.MeldaRixItemId),
                    new DbParameter("@CODE", DbType.Int32, (int)notif.Code),
                    new DbParameter("@ACTION_TICKS", DbType.Int64, notif.SentAtUtc.Ticks),
                    new DbParameter("@ITEM_PATH", DbType.String, notif.LocalPath)
                };
            });
        }

        internal void RemoveNotifications(IEnumerable<Notification> removedNotifications)
        {
            // Each notification is matched by path or ID, as in removeNotificationsQuery.
            ExecuteNonQueries(removeNotificationsQuery, removedNotifications, (obj) => 
            {
                var notif = obj as Notification;
                return new DbParameter[] {
                    new DbParameter("@ITEM_ID", DbType.String, notif.MeldaRixItemId),
                    new DbParameter("@ITEM_PATH", DbType.String, notif.LocalPath)
                };
            });
        }

        internal void UpdateNotifications(IEnumerable<Notification> notifications)
        {
            ExecuteNonQueries(SFDB_Table_Notifications.updateNotificationsQuery, notifications, delegate(object obj)
            {
                Notification notif = obj as Notification;
                // Ticks are passed as a string, but the INTEGER column affinity makes SQLite store
                // numeric text as an integer. An unset ViewedAtUtc writes NULL, which marks the
                // notification unviewed again.
                return new DbParameter[]
                {
                    new DbParameter("@ITEM_ID", DbType.String, notif.MeldaRixItemId),
                    new DbParameter("@VIEWED_TICKS", DbType.String, notif.ViewedAtUtc.HasValue ? (object)notif.ViewedAtUtc.Value.Ticks.ToString() : DBNull.Value),
                    new DbParameter("@ITEM_PATH", DbType.String, notif.LocalPath)
                };
            });
        }

        /// <summary>
        /// Notifications have no key on ItemPath alone, so every row for oldPath is renamed. The
        /// unique index can reject a rename that collides with an existing path and code.
        /// </summary>
        public void ChangeFilePath(string oldPath, string newPath)
        {
            // Only ItemPath changes. ItemID stays the same, so removals and viewed updates by ID
            // still reach renamed rows.
            string sql = "update Notifications set ItemPath=@newPath where ItemPath=@oldPath";
            ExecuteNonQuery(sql, new JalvaRa.SQLite.DbParameter[]{
                                                new JalvaRa.SQLite.DbParameter( "@newPath",  System.Data.DbType.String, newPath),
                                                new JalvaRa.SQLite.DbParameter( "@oldPath",  System.Data.DbType.String, oldPath)
                                        });
        }
    }
}
