/*
 * Maps the tick-based IAttributeManager calls onto System.IO.File: setters wrap the ticks in a
 * DateTime, and getters return the Ticks of the UTC time read back.
 */
using System;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;

namespace JalvaRa.FileSystem.Windows
{
	/// <summary>
	/// Class to encapsulate Environment dependant functionality.
	/// </summary>
	public class AttributeManager : IAttributeManager
	{
		public AttributeManager()
		{
		}

		public void SetCreationTimeUtc(string path, long creationTimeUtc)
		{
			// The DateTime built here has Kind Unspecified, which the Utc setter takes as UTC.
			File.SetCreationTimeUtc(path, new DateTime(creationTimeUtc));
		}

		public void SetLastWriteTimeUtc(string path, long lastWriteTimeUtc)
		{
			File.SetLastWriteTimeUtc(path, new DateTime(lastWriteTimeUtc));
		}

		public long GetCreationTimeUtc(string path)
		{
			return File.GetCreationTimeUtc(path).Ticks;
		}

		public long GetLastWriteTimeUtc(string path)
		{
			return File.GetLastWriteTimeUtc(path).Ticks;
		}
	}
}
