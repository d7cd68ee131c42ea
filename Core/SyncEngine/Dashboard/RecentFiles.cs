using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine.DeltaCollections;
#pragma warning disable 660,661		// NOTE:Designed for use by UI binding, skip this

namespace JalvaRa.SyncEngine.Dashboard
{
	/// <summary>
	/// A file that was recently synced.
	/// </summary>
	public abstract class RecentFile : IEquatable<RecentFile>
	{
		/// <summary>
		/// Path of the file (may contain non-printable characters).
		/// </summary>
		public string LocalPath { get; }

		protected RecentFile(string localPath)
		{
			LocalPath = localPath;
		}

		/// <summary>
		/// For IEquatable, compare by LocalPath (the path to the source file)
		/// </summary>
		public bool Equals(RecentFile other)
		{
			// Equality always ignores case, whatever comparison the list was built with. other
			// must be non-null.
			return LocalPath.Equals(other.LocalPath, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// List of files that were updated recently by the sync.
	/// </summary>
	public abstract class RecentFileList
	{
		/// <summary>
		/// Cap on each list. Add drops the tail entry when a new one makes the count 101, so at
		/// most 100 remain.
		/// </summary>
		protected const int EntriesToRetain = 100;
		private readonly StringComparison _pathComparison;
		protected readonly object _listLock = new object();
		protected readonly DataModel _dataModel;
		internal readonly DeltaLinkedList<RecentFile> _filesList = new DeltaLinkedList<RecentFile>();

		internal RecentFileList(StringComparison pathComparison, DataModel
			dataModel)
		{
			_pathComparison = pathComparison;
			_dataModel = dataModel;
		}

		/// <summary>
		/// Populates the list of files with data from the peristence layer.
		/// </summary>
		public abstract void Load();

		/// <summary>
		/// Commits the changes from the latest load to the persistence layer.
		/// </summary>
		internal void Flush()
		{
			lock (_listLock)
			{
				// Removed entries are written before added ones, and a table call is skipped when
				// its set is empty.
				using (var filesTable = new SFDB_Table_Files(false))
				{
					IEnumerable<RecentFile> addedFiles, removedFiles;
					_filesList.Checkpoint(out addedFiles, out removedFiles);

					if (removedFiles.Any())
					{
						filesTable.RemoveRecentFiles(removedFiles);
					}
					if (addedFiles.Any())
					{
						filesTable.AddRecentFiles(addedFiles);
					}
				}
			}
		}

		protected void Add(RecentFile recentFile)
		{
			lock (_listLock)
			{
				// Newest at the head, so GetFiles returns the most recent entries first.
				_filesList.AddFirst(recentFile);
				if (_filesList.Count > EntriesToRetain)
					_filesList.RemoveLast();
			}
		}

		/// <summary>
		/// Remove all recent files which have the given local path.
		/// This is used when a REMOVE or DELETE delta is encountered.
		/// </summary>
		public IList<RecentFile> RemoveLocalPath(string localPath)
		{
			// Exact path match under the list's own comparison, which the caller chooses.
			return Remove(file => file.LocalPath.Equals(localPath, _pathComparison));
		}
		/// <summary>
		/// Remove all recent files underneath the given folder path.
		/// This is used when a REMOVE or DELETE delta is encountered for a folder.
		/// </summary>
		public IList<RecentFile> RemoveFolderPath(string localPath)
		{
			// Plain string prefix match: any entry whose path begins with localPath is removed,
			// including an entry for that exact path.
			return Remove(file => file.LocalPath.StartsWith(localPath, _pathComparison));
		}


		private IList<RecentFile> Remove(Func<RecentFile, bool> shouldRemove)
		{
			List<RecentFile> recentFiles;
			lock (_listLock)
			{
				// Matches are copied out first because the list cannot change while it is being
				// enumerated.
				recentFiles = _filesList.Where(shouldRemove).ToList();
				recentFiles.ForEach(f => _filesList.Remove(f));
			}
			return recentFiles.AsReadOnly();
		}

		/// <summary>
		/// Returns up to count distinct paths, newest first. When a path repeats, only its newest
		/// entry is returned. A count of zero or less gives an empty list. The cast relies on each
		/// subclass loading and adding only its own file type.
		/// </summary>
		protected IList<TFile> GetFiles<TFile>(int count) where TFile : RecentFile
		{
			List<TFile> outputData = new List<TFile>();
			lock (_listLock)
			{
				HashSet<string> uniqueFiles = new HashSet<string>();
				foreach (var file in _filesList)
				{
					if (outputData.Count >= count)
						break;
					if (!uniqueFiles.Contains(file.LocalPath))
					{
						// same path may be added multiple types
						uniqueFiles.Add(file.LocalPath);
						outputData.Add((TFile)file);
					}
				}
			}
			return outputData.AsReadOnly();
		}
	}

	/// <summary>
	/// A file that was recently synced by the app.
	/// </summary>
	public class SyncedFile :  RecentFile
	{
		/// <summary>
		/// When the file was synced.
		/// </summary>
		public DateTime SyncedAtUtc { get; }

		/// <summary>
		/// Person who created (file added to sync folder) or updated (GetChunk)  file
		/// </summary>
		public string CreatorName { get; }

		/// <summary>
		/// True if the file was kicked off in this app
		/// </summary>
		public bool CreatedBySelf { get; }

		public SyncedFile(string localPath, DateTime syncedAtUtc,
			string creatorName, bool createdBySelf) : base(localPath)
		{
			SyncedAtUtc = syncedAtUtc;
			CreatorName = creatorName;
			CreatedBySelf = createdBySelf;
		}
	}

	/// <summary>
	/// Files that were recently synced.
	/// </summary>
	public class SyncedFileList : RecentFileList
	{
		public SyncedFileList(StringComparison pathComparison, DataModel 
			dataModel)
			: base(pathComparison, dataModel)
		{
		}

		/// <summary>
		/// Populates the list of sync'd files with data from persistence layer.
		/// </summary>
		public override void Load()
		{
			lock (_listLock)
			{
				using (var filesTable = new SFDB_Table_Files(false))
				{
					_filesList.Clear();
					foreach (var file in filesTable.GetRecentFiles())
					{
						// The files table returns both kinds; only synced rows belong here.
						if (file is SyncedFile)
							_filesList.Add(file);
					}
				}
			}
		}

		public RecentFile Add(string localPath, DateTime syncedAtUtc,
			string creatorName, bool createdBySelf)
		{
			// Mirror of ErroredFileList.Add: a path is kept in only one of the two lists.
			_dataModel.ErrorFiles.RemoveLocalPath(localPath);	// If the same file was there in the error'd list remove it from there.
			var syncedFile = new SyncedFile(localPath, syncedAtUtc, creatorName, createdBySelf);
			// Earlier entries for the same path are kept here; GetFiles shows only the newest one.
			Add(syncedFile);
			return syncedFile;
		}

		/// <summary>
		/// Returns the specified count of sync'd files from the head end of the list.
		/// </summary>
		/// <param name="count">The number of sync'd files to return.</param>
		/// <returns>List containing the specifed number of sync'd files or all sync'd files (if fewer than the specified number were present in the queue)</returns>
		public IList<SyncedFile> Get(int count)
		{
			return GetFiles<SyncedFile>(count);
		}

		public void RenameFile(string oldFilePath, string newFilePath, DateTime syncedAtUtc)
		{
			RecentFile file = RemoveLocalPath(oldFilePath).FirstOrDefault();
			if (null != file)
			{
				// The creator details carry over from the first removed entry, and the sync time
				// comes from the caller. An unknown old path adds nothing.
				Add(newFilePath, syncedAtUtc,
					((SyncedFile)file).CreatorName, ((SyncedFile)file).CreatedBySelf);
			}
		}
	}
}
