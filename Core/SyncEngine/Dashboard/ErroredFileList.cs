using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRa.SyncEngine.Dashboard
{
	/// <summary>
	/// Errored files notified during the sync.
	/// </summary>
	public class ErroredFileList : RecentFileList
	{
		public ErroredFileList(StringComparison pathComparison, DataModel dataModel)
			: base(pathComparison, dataModel)
		{
		}

		/// <summary>
		/// Populates the list of errored files with data from persistence layer.
		/// </summary>
		public override void Load()
		{
			// The lock is held across the database read so no Add, Remove or Flush can run between
			// the clear and the refill.
			lock (_listLock)
			{
				using (var filesTable = new SFDB_Table_Files(false))
				{
					_filesList.Clear();
					foreach (var file in filesTable.GetRecentFiles())
					{
						// The files table returns both synced and errored rows; only errored ones
						// belong in this list.
						if (file is ErroredFile)
							_filesList.Add(file);
					}
				}
			}
		}

		/// <summary>
		/// Adds the given file to the tail end of the errored files list.
		/// </summary>
		/// <param name="localPath">The file that was errored.</param>
		/// <param name="errorCode">The error that occurred.</param>
		/// <returns>Newly added errored file item in the list.</returns>
		public RecentFile Add(string localPath, FileErrorCode errorCode)
		{
			// A path is kept in only one of the two lists, so recording an error drops it from the
			// synced list first.
			_dataModel.RecentFiles.RemoveLocalPath(localPath);		// If the same file was there in the sync'd list remove it from there.

			var errorFile = new ErroredFile(localPath, errorCode);

			// Only entries matching both path and error code are dropped; the same path with a
			// different code stays in the list.
			RemoveDuplicates(localPath, errorCode);					// Duplicates test dependency was not removed here to take care of "Move/Delete" + "Error" scenario.
				
			Add(errorFile);

			return errorFile;
		}

		/// <summary>
			/// Removes any duplicate file with the same localpath from the queue.
			/// </summary>
			/// <param name="localPath">localpath of the file</param>
		private void RemoveDuplicates(string localPath, 
			FileErrorCode errorCode)
		{
			lock (_listLock)
			{
				_filesList.Where(d => ((ErroredFile)d).ErrorCode == errorCode && localPath == d.LocalPath).ToList().ForEach(f=>_filesList.Remove(f));
			}
		}

		/// <summary>
		/// Returns the specified count of errored files from the head end of the list.
		/// </summary>
		/// <param name="count">The number of errored files to return.</param>
		/// <returns><Para>List containing the specifed number of errored files or all errored files (if fewer than the specified number were present in the queue)</Para></returns>
		public IList<ErroredFile> Get(int count)
		{
			return GetFiles<ErroredFile>(count);
		}

		public void RenameFile(string oldFilePath, string newFilePath) 
		{
			RecentFile file = RemoveLocalPath(oldFilePath).FirstOrDefault();
			if (null != file)
			{
				// The new path keeps the error code of the first entry removed. If the old path is
				// not in the list, nothing is added.
				Add(newFilePath, ((ErroredFile)file).ErrorCode);
			}
		}
	}
}
