/*
 * Ties a directory and its access rules to an object's lifetime: disposing it, or finalizing it if
 * it was never disposed, hands it back to the PermissionManager singleton through ReleaseGuard.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.IO;
using System.Security;
using System.Security.Principal;
using JalvaRa.Diagnostics;

namespace JalvaRa.FileSystem.Windows
{
	internal class PermissionGuard : IDisposable
	{
		private bool _disposed;

		internal string Directory { get; }
		internal IList<FileSystemAccessRule> Rules { get; }

		public PermissionGuard(string directory, IList<FileSystemAccessRule>
			rules)
		{
			Directory = directory;
			Rules = rules;

			_disposed = false;
		}

		public void Dispose()
		{
			DoDispose();
			GC.SuppressFinalize(this);
		}

		~PermissionGuard()
		{
			DoDispose();
		}

		protected virtual void DoDispose()
		{
			// The flag makes the release happen at most once, even if Dispose is called
			// repeatedly.
			if (_disposed)
				return;

			PermissionManager.Instance.ReleaseGuard(this);
			_disposed = true;
		}
	}
}
