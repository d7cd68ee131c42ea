using Obrotro.MeldaRix.GarsaVan.Utils;
using SyncCommon.FileSystem;

namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    /// <summary>
    /// MD5 of the file's content, in the form the cloud gives its hashes.
    /// </summary>
    internal class FileContentHasher : IFileContentHasher
    {
        public string Hash(Files.Local.File file)
        {
            return new MD5HashGenerator(new FileStreamWrapper()).GetStringFromFile(file.FileInfo.FullName);
        }
    }

    /// <summary>
    /// Names are compared in composed form, with the case rule of the file system.
    /// </summary>
    internal class FileSystemPathSettings : IFileSystemPathSettings
    {
        public string Normalize(string name)
        {
            return SFSUtils.NormalizeStringToComposed(name);
        }

        public System.Collections.Generic.IEqualityComparer<string> Comparer => Globals.FileSystemStringComparer;
    }
}
