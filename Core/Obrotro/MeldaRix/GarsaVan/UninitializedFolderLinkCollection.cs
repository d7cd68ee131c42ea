/*
 * Implements the link collection with no mappings: adds and removes are ignored, and both
 * conversions return their input unchanged.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
	public class UninitializedFolderLinkCollection : IFolderLinkCollection
	{
		public void Add(string linkPath, string targetPath)
		{
			//Do nothing
		}

		public string ToLinkBasedPath(string absPath)
		{
			return absPath;
		}

		public string ToAbsPath(string linkPath)
		{
			return linkPath;
		}

		public void Remove(string linkPath)
		{
			//Do nothing
		}
	}
}
