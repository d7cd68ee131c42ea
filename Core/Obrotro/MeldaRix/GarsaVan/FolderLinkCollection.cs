/*
 * Keeps a two-way mapping between link paths and the absolute target paths they point to, and
 * rewrites a path under one side into the matching path under the other. Add rejects a target that
 * equals, contains or lies inside an existing target, then records the pair in both maps, and
 * Remove drops it from both. Each map has its own lock, and the two locks are taken one after
 * another, never nested. A path with no covering entry passes through either conversion unchanged.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan
{
	public class FolderLinkCollection : IFolderLinkCollection
	{
		private readonly object _absToLinkLock = new object();
		private readonly SmallPathCollection<string> _absToLink = new SmallPathCollection<string>();

		private readonly object _linkToAbsLock = new object();
		private readonly SmallPathCollection<string> _linkToAbs = new SmallPathCollection<string>();

		public void Add(string linkPath, string targetPath)
		{
			lock (_linkToAbsLock)
			{
				// Enumerating the store yields its values, which are the targets, so the new
				// target is checked against existing targets only.
				ValidateAdd(targetPath, _linkToAbs);
				_linkToAbs.Add(linkPath, targetPath);
			}
			lock (_absToLinkLock)
			{
				_absToLink.Add(targetPath, linkPath);
			}
		}

		private static void ValidateAdd(string path, IEnumerable<string> store)
		{
			foreach (string entry in store)
			{
				if (JalvaRa.Utils.PathUtil.IsChildPath(entry, path, StringComparison.OrdinalIgnoreCase))
				{
					throw new Exception(String.Format("Path '{0}' would be child of existing entry '{1}'", path, entry));
				}
				if (JalvaRa.Utils.PathUtil.IsChildPath(path, entry, StringComparison.OrdinalIgnoreCase))
				{
					throw new Exception(String.Format("Path '{0}' would be parent of existing entry '{1}'", path, entry));
				}
				if (path == entry)
				{
					throw new Exception("Path already in collection");
				}
			}
		}

		/// <summary>
		/// Finds the first entry, in insertion order, whose key equals the query or is a parent of
		/// it, then swaps that prefix for the entry's value. Example: with key C:\Link and value
		/// D:\Data, the query C:\Link\a\b.txt finds a key of length 7, Substring(8) gives a\b.txt,
		/// and the result is D:\Data\a\b.txt.
		/// </summary>
		private static bool TryGetTransformPath(string queryPath, SmallPathCollection<string> store, object locker, out string transformedPath)
		{
			transformedPath = String.Empty;
			if (store.Count == 0)
			{
				return false;
			}
			string found;
			string foundTarget;
			lock (locker)
			{
				if (!store.TryGetValueByEqualOrChildPath(queryPath, out found, out foundTarget))
				{
					return false;
				}
			}
			transformedPath = found.Length == queryPath.Length
				? foundTarget
				: System.IO.Path.Combine(foundTarget, queryPath.Substring(found.Length + 1));
			return true;
		}

		public string ToLinkBasedPath(string absPath)
		{
			string mappedPath;
			return !TryGetTransformPath(absPath, _absToLink, _absToLinkLock, out mappedPath) ? absPath : mappedPath;
		}

		public string ToAbsPath(string linkPath)
		{
			string mappedPath;
			return !TryGetTransformPath(linkPath, _linkToAbs, _linkToAbsLock, out mappedPath) ? linkPath : mappedPath;
		}

		public void Remove(string linkPath)
		{
			string absPath;
			lock (_linkToAbsLock)
			{
				if (!_linkToAbs.TryGet(linkPath, out absPath))
				{
					return;
				}
				_linkToAbs.RemoveByKey(linkPath);
			}
			lock (_absToLinkLock)
			{
				_absToLink.RemoveByKey(absPath);
			}
		}
	}
}
