/*
 * Keeps the latest progress snapshot and the last sync completion time, reading and writing both
 * under one lock so threads never see a half-written value.
 */
using System;

namespace JalvaRa.SyncEngine.Dashboard
{
	public class Progress
	{
		private object _progressUpdate;
		private ProgressSnapshot? progress;
		private DateTime? lastSyncedAtUtc;

		internal Progress()
		{
			_progressUpdate = new object();
		}

		public ProgressSnapshot? GetProgress()
		{
			lock (_progressUpdate)
			{
				return progress;
			}
		}

		public ProgressSnapshot SetProgress(ProgressSnapshot newProgress)
		{
			lock (_progressUpdate)
			{
				progress = newProgress;
				return newProgress;
			}
		}

		public DateTime? GetLastSyncedAt()
		{
			lock (_progressUpdate)
			{
				return lastSyncedAtUtc;
			}
		}

		public DateTime SetLastSyncedAt(DateTime syncCompletedAt)
		{
			lock (_progressUpdate)
			{
				// A local or unspecified input is shifted by the local offset, while a Utc input
				// passes unchanged.
				var utc = syncCompletedAt.ToUniversalTime();
				lastSyncedAtUtc = utc;
				return utc;
			}
		}
	}
}
