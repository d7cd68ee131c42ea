using System;
using JalvaRa.SyncEngine.DeltaCollections;

namespace JalvaRa.SyncEngine.Dashboard
{
	/// <summary>
	/// A notification to show to the user.
	/// </summary>
	public class Notification
	{
		/// <summary>
		/// Path of the file (may contain non-printable characters).
		/// </summary>
		public readonly string LocalPath;
		public readonly string MeldaRixItemId;
		/// <summary>
		/// Metadata about the notification.
		/// </summary>
		public readonly NotificationCode Code;

		/// <summary>
		/// Date and time when the notification was first sent to the caller.
		/// </summary>
		public readonly DateTime SentAtUtc;
		/// <summary>
		/// Null until GetNotifications first hands the notification out.
		/// </summary>
		private DateTime? viewedAtUtc;

		internal Notification(string localPath, string meldaRixItemId, NotificationCode code, DateTime sentAtUtc)
		{
			LocalPath = localPath;
			MeldaRixItemId = meldaRixItemId;
			Code = code;
			SentAtUtc = sentAtUtc;
			viewedAtUtc = null;
			isDirty = false;
		}

		/// <summary>
		/// When the notification message was first used to calculate the notifications to be sent to the caller.
		/// </summary>
		public DateTime? ViewedAtUtc	
		{
			get { return viewedAtUtc; }
			set
			{
				viewedAtUtc = value;
				// Any assignment, even of the same value, marks the notification for an update on
				// the next Flush.
				isDirty = true;
			}
		}

		public bool Expired
		{
			get
			{
				if (!ViewedAtUtc.HasValue)
					return false;
				// An unviewed notification never expires. One viewed at 10:00 UTC counts as
				// expired once the clock passes 11:00 UTC.
				return DateTime.UtcNow > ViewedAtUtc.Value + TimeSpan.FromHours(1);
			}
		}

		/// <summary>
		/// Set by the ViewedAtUtc setter and cleared by Notifications.Flush after the update is
		/// written.
		/// </summary>
		internal bool isDirty;
	}
}
