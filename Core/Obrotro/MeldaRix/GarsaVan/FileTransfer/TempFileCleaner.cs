using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;

using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer
{
	internal class TempFileCleaner : ITempFileCleaner
	{
		private readonly Queue<string> _tempFilesToBeDeleted = new Queue<string>();

		public void CleanupTempFile(string tempPath)
		{
			// Retries only the oldest queued file before handling the new one, so the queue drains
			// one entry per cleanup call.
			DeleteQueuedTempFile();

			DeleteFileQueueIfInUse(tempPath);
		}

		public void ClearTempFiles()
		{
			string[] tempFilesToBeDeleted;

			lock (_tempFilesToBeDeleted)
			{
				// Snapshot and clear under the lock so deletion runs unlocked; files still in use
				// here are not requeued.
				tempFilesToBeDeleted = _tempFilesToBeDeleted.ToArray();
				_tempFilesToBeDeleted.Clear();
			}

			foreach (string tempPath in tempFilesToBeDeleted)
			{
				DeleteFile(tempPath);
			}
		}

		/// <summary>
		/// Attempt to delete a queued temp file or just 
		/// place it in the queue if a file is in use
		/// </summary>
		private void DeleteQueuedTempFile()
		{
			string tempFileToDelete = null;

			lock (_tempFilesToBeDeleted)
			{
				if (_tempFilesToBeDeleted.Count > 0)
				{
					tempFileToDelete = _tempFilesToBeDeleted.Dequeue();
				}
			}

			// With an empty queue the path is null, which DeleteFile treats as already deleted.
			DeleteFileQueueIfInUse(tempFileToDelete);
		}

		/// <summary>
		/// Quick Fix for TD35902: Add file to queue to delete later if a file is in use
		/// </summary>
		private void DeleteFileQueueIfInUse(string tempPath)
		{
			FunctionTrace fnTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

			if(DeleteFile(tempPath) == DeleteFileReturnCode.FileInUse)
			{
				fnTrace.Log(String.Format("Temp File is in use '{0}', queue to delete later", tempPath));
				lock (_tempFilesToBeDeleted)
				{
					_tempFilesToBeDeleted.Enqueue(tempPath);
				}
			}

			fnTrace.Exit();
		}

		/// <summary>
		/// Quick Fix for TD35902: Deletes file returns flag for when a file is in use
		/// </summary>
		private DeleteFileReturnCode DeleteFile(string tempPath)
		{
			FunctionTrace fnTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug);

			try
			{
				// Null or empty paths count as deleted without touching the file system.
				if (!String.IsNullOrEmpty(tempPath))
				{
					fnTrace.Log(String.Format("Deleting temp file '{0}'", tempPath));
					File.Delete(tempPath);
				}
				return DeleteFileReturnCode.FileDeleted;
			}
			catch (IOException)
			{
				return DeleteFileReturnCode.FileInUse;
			}
			catch (Exception e)
			{
				fnTrace.Error(String.Format("Failed to delete temp file '{0}'", tempPath));
				fnTrace.Except(e);
				return DeleteFileReturnCode.FileDeleteFailed;
			}
			finally
			{
				fnTrace.Exit();
			}
		}

		/// <summary>
		/// Quick Fix for TD35902: Enum for Deletefile return
		/// </summary>
		internal enum DeleteFileReturnCode
		{
			FileDeleted, 
			FileDeleteFailed, 
			FileInUse
		}
	}
}
