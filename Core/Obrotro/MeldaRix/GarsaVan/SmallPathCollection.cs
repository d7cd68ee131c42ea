using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JalvaRa.Utils;

namespace Obrotro.MeldaRix.GarsaVan
{
	/// <summary>
	/// Stores a list of existing entries with parent/child order
	/// Key: Path
	/// Value: T (If not specified, valueToPath param must be provided)
	/// </summary>
	/// <typeparam name="T"></typeparam>
	internal class SmallPathCollection<T> : ICollection<T>
	{
		/// <summary>
		/// Unsorted list in insertion order, and every lookup scans it. Add does not reject
		/// duplicates; lookups return the first match.
		/// </summary>
		private readonly List<PathAndValue> values = new List<PathAndValue>();
		private readonly Func<T, String> _valueToPath;
		private struct PathAndValue
		{
			public String Path;
			public T Value;
		}
		public SmallPathCollection(Func<T, String> valueToPath = null)
		{
			this._valueToPath = valueToPath;
		}

		public void Add(string path, T value)
		{
			values.Add(new PathAndValue {Path = path, Value = value});
		}

		public Boolean TryGet(String path, out T value)
		{
			foreach (PathAndValue pathAndValue in values)
			{
				if (pathAndValue.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
				{
					value = pathAndValue.Value;
					return true;
				}
			}
			value = default(T);
			return false;
		}

		/// <summary>
		/// Tries to get a value for a path, returns false if no stored path is equal to or a parent of the input
		/// </summary>
		/// <param name="path">The path to find; matches a stored path that is the same as path or a parent of path</param>
		/// <param name="parentPath">The parent (or equal) path to path the value belongs to</param>
		/// <param name="value">The value stored for parentPath</param>
		/// <returns>True indicates value and parentPath are assigned, and false, values are assigned to &quot;&quot;(string.Empty) and default</returns>
		public Boolean TryGetValueByEqualOrChildPath(String path, out String parentPath, out T value)
		{
			foreach (PathAndValue pathAndValue in values)
			{
				// The first entry in insertion order whose path equals the query, or is a parent
				// of it, wins.
				if (PathUtil.IsEqualOrChildPath(pathAndValue.Path, path, StringComparison.OrdinalIgnoreCase))
				{
					parentPath = pathAndValue.Path;
					value = pathAndValue.Value;
					return true;
				}
			}
			parentPath = "";
			value = default(T);
			return false;
		}


		#region IEnumerable implementation
		/// <summary>
		/// ICollection.Add works only when valueToPath was given; otherwise it throws.
		/// </summary>
		public void Add(T item)
		{
			if (this._valueToPath == null)
			{
				throw new Exception("Don't know path of value to add (use Add(path, value)");
			}
			Add(this._valueToPath(item),item);
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Enumeration yields values, not paths.
			return values.Select(val => val.Value).GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		#endregion

		#region ICollection implementation
		public int Count => values.Count;

		public bool IsReadOnly => false;

		public void Clear()
		{
			values.Clear();
		}

		public bool Contains(T item)
		{
			return values.Any(val => val.Value.Equals(item));
		}

		public bool Remove(T item)
		{
			// Removes every entry holding an equal value, not just the first.
			return values.RemoveAll(val => val.Value.Equals(item)) > 0;
		}

		public bool RemoveByKey(String path)
		{
			// Removes all entries whose path matches, ignoring case.
			return values.RemoveAll(val => val.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) > 0;
		}
		public void CopyTo(T[] array, int arrayIndex)
		{
			// The array needs room for Count items starting at arrayIndex.
			for (int i = 0; i < values.Count; i++)
			{
				array[arrayIndex + i] = values[i].Value;
			}
		}
		#endregion
	}
}
