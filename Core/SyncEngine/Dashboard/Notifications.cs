using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JalvaRa.SyncEngine.DeltaCollections;

namespace JalvaRa.SyncEngine.Dashboard
{
	/// <summary>
	/// List of notifications to show to the user.
	/// </summary>
	public class Notifications
	{
		private object _notificationsUpdate;
		DeltaLinkedList<Notification> _notifications;

		internal Notifications()
		{
			_notificationsUpdate = new object();
			_notifications = new DeltaLinkedList<Notification>();
		}

		/// <summary>
		/// Populates the list of notifications with data from the persistence layer.
		/// </summary>
		internal void Load()
		{
			lock (_notificationsUpdate)
			{
				_notifications.Clear();
				using (var notificationtable = new SFDB_Table_Notifications())
				{
					foreach(var notification in notificationtable.GetNotifications())
						_notifications.Add(notification);
				}
			}
		}

		/// <summary>
		/// Commits the changes from the latest load to the persistence layer.
		/// </summary>
		internal void Flush()
		{
			lock (_notificationsUpdate)
			{
				IEnumerable<Notification> addedNotifications, removedNotifications;
				_notifications.Checkpoint(out addedNotifications, out removedNotifications);
				// New and removed items are left out, so a new notification is written once as an
				// add, not also as an update.
				var changedNotifications = (from n in _notifications where n.isDirty select n)
					.Except(addedNotifications)
					.Except(removedNotifications);

				// Nothing changed, so return without opening the database.
				if (addedNotifications.Count() == 0 
					&& removedNotifications.Count() == 0 
					&& changedNotifications.Count() == 0)
				{
					return;
				}
				using (var notificationtable = new SFDB_Table_Notifications())
				{
					notificationtable.AddNotifications(addedNotifications);
					notificationtable.RemoveNotifications(removedNotifications);
					notificationtable.UpdateNotifications(changedNotifications);
				}
				// Dirty flags are cleared only after all three table calls return. If one throws,
				// the notifications stay dirty and are written again on the next Flush.
				foreach (var note in changedNotifications)
				{
					note.isDirty = false;
				}
			}
		}

		/// <summary>
		/// Gets the notifications to send to the user.
		/// </summary>
		/// <param name="count">Max number of notifications to fetch</param>
		/// <returns>Notifications to send to the user that have not been read before</returns>
		public IList<Notification> GetNotifications(int count)
		{
			List<Notification> sentNotifications = new List<Notification>();
			lock (_notificationsUpdate)
			{
				// Walks from the head and stops once count notifications are collected. Expired
				// ones are removed on the way and do not count. Nodes past the stopping point are
				// not examined.
				for (var node = _notifications.First; node != null && sentNotifications.Count < count; )
				{
					// Next is read before any removal so the walk can go on past a removed node.
					var next = node.Next;
					Notification notification = node.Value;
					if (notification.Expired)
					{
						_notifications.Remove(node);
					}
					else
					{
						// Only the first hand-out is stamped, so the one-hour expiry runs from the
						// first time the caller saw it.
						if (!notification.ViewedAtUtc.HasValue)
							notification.ViewedAtUtc = DateTime.UtcNow;
						sentNotifications.Add(notification);
					    node.Value = notification;
					}
					node = next;
				}
			}
			return new ReadOnlyCollection<Notification>(sentNotifications);
		}

		/// <summary>
		/// Removes every notification whose path equals the deleted path under the given
		/// comparison. Paths beneath a deleted folder do not match.
		/// </summary>
		public IList<Notification> RemoveNotificationsForDeletedItem(string deletedItemPath, StringComparison pathComparison)
		{
			List<Notification> removedNotifications = new List<Notification>();
			lock (_notificationsUpdate)
			{
				for (var node = _notifications.First; node != null;)
				{
					var next = node.Next;
					Notification notification = node.Value;
					if (deletedItemPath.Equals(notification.LocalPath, pathComparison))
					{
						_notifications.Remove(node);
						removedNotifications.Add(notification);
					}
					node = next;
				}
			}
			return new ReadOnlyCollection<Notification>(removedNotifications);
		}


		/// <summary>
		/// Adds a new notification that will be sent at the appropriate time.
		/// </summary>
		/// <param name="localPath">local path of the file</param>
		/// <param name="code">Notification code to send to the caller</param>
		/// <returns></returns>
		public Notification AddNotification(string localPath, string meldaRixItemId, NotificationCode code)
		{
			Notification notification = new Notification(localPath, meldaRixItemId, code, DateTime.UtcNow);
			lock (_notificationsUpdate)
			{
				// Added at the tail, so GetNotifications returns the oldest first.
				_notifications.AddLast(notification);
			}
			return notification;
		}
	}
}
