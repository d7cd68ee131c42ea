/*
 * Pairs one directory entry's local FileSystemInfo with its matching prime entry. The full path
 * comes from the parent path plus the local name, or plus the prime name when no local info
 * exists. The prime entry is kept as given, and also in a typed file or folder property. Protected
 * setters leave later changes to subclasses.
 */
using System.IO;
using Obrotro.MeldaRix.GarsaVan.Utils;
using Obrotro.MeldaRix.GarsaVan.PrimeStorage;

namespace Obrotro.MeldaRix.GarsaVan
{
    class StorageFileLocal
    {
        protected StorageFileLocal() { }
        /// <summary>
        /// If both localInfo and prime are null, LocalFullPath stays null and IsFolder stays false;
        /// a prime of neither type leaves both typed properties null.
        /// </summary>
        public StorageFileLocal(string localParentPath, FileSystemInfo localInfo, SfPrimeFileSystemEntry prime)
        {
            if (localInfo != null)
            {
                LocalFullPath = Path.Combine(localParentPath, localInfo.Name);
                IsFolder = (localInfo is DirectoryInfo);
            }
            else if (prime != null)
            {
                LocalFullPath = Path.Combine(localParentPath, prime.FileName);
                IsFolder = (prime is SFPrimeFolder);
            }

            LocalFSInfo = localInfo;

            if (prime is SFPrimeFile)
            {
                PrimeFolder = null;
                PrimeFile = (SFPrimeFile)prime;
            }
            else if (prime is SFPrimeFolder)
            {
                PrimeFolder = (SFPrimeFolder)prime;
                PrimeFile = null;
            }
            Prime = prime;
        }

        private string _name;
        public string Name
        {
            get
            {
                // The LocalFullPath setter already fills _name, so this lazy branch runs only when
                // no path has been set.
                if (_name == null)
                    _name = Path.GetFileName(LocalFullPath);
                return (_name);
            }
        }

        private string _localFullPath = null;
        public string LocalFullPath
        {
            get
            {
                return (_localFullPath);
            }
            protected set
            {
                // Trailing separators are trimmed so that GetFileName returns the last segment:
                // "C:\a\b\" becomes "C:\a\b" and Name becomes "b".
                _localFullPath = SFSUtils.NormalizeStringToComposed(
                   value.TrimEnd(Path.DirectorySeparatorChar));
                _name = Path.GetFileName(_localFullPath);
            }
        }

        public FileSystemInfo LocalFSInfo { get; protected set; }

        public SFPrimeFolder PrimeFolder { get; protected set; }

        public SFPrimeFile PrimeFile { get; protected set; }

        public SfPrimeFileSystemEntry Prime { get; protected set; }

        public bool IsFolder { get; protected set; }
    }
}
