using System;

namespace JalvaRa.FileSystem
{
	/// <summary>
	/// Chooses the time-attribute implementation for the current runtime and returns a new instance
	/// on each call.
	/// </summary>
	public class AttributeManagerFactory
	{
		/// <summary>
		/// Private: the class is only used through its static method.
		/// </summary>
		private AttributeManagerFactory()
		{
		}

		public static IAttributeManager CreateAttributeManager()
		{
			// Mono gets its own implementation; every other runtime gets the Windows one.
			if (Utils.CommonUtils.IsMono)
				return new JalvaRa.FileSystem.Mono.AttributeManager();
			
			return new JalvaRa.FileSystem.Windows.AttributeManager();
		}

	}
	
	/// <summary>
	/// Reads and writes the time attributes of files.
	/// </summary>
	/// <remarks>
	/// Times travel as long values, not DateTime, so both sides must agree on the same tick or
	/// epoch unit.
	/// </remarks>
	public interface IAttributeManager
	{
		/// <summary>
		/// Sets the creation time attribute.
		/// </summary>
		/// <param name="path">Path to file to modify creation time attribute on.</param>
		/// <param name="creationTimeUtc">Time in UTC formated as DateTime.Ticks</param>
		void SetCreationTimeUtc(string path, long creationTimeUtc);

		/// <summary>
		/// Sets the last write time attribute.
		/// </summary>
		/// <param name="path">Path to file to modify last write time attribute on.</param>
		/// <param name="lastWriteTimeUtc">Time in UTC formated as DateTime.Ticks</param>
		void SetLastWriteTimeUtc(string path, long lastWriteTimeUtc);

		/// <summary>
		/// Returns creation time as ticks.
		/// </summary>
		/// <param name="path">Path to file to retrieve creation time attribute from.</param>
		/// <returns>Time in UTC formated as DateTime.Ticks</returns>
		long GetCreationTimeUtc(string path);

		/// <summary>
		/// Returns last write time as ticks.
		/// </summary>
		/// <param name="path">Path to file to retrieve last write time attribute from.</param>
		/// <returns>Time in UTC formated as DateTime.Ticks</returns>
		long GetLastWriteTimeUtc(string path);
	}
}
