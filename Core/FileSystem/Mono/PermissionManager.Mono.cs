using System;
using System.IO;
using System.Reflection;
using JalvaRa.Diagnostics;

namespace JalvaRa.FileSystem.Mono
{
    /// <summary>
    /// Under Mono a folder is writable by its owner or not: Mono maps the read-only attribute to
    /// the owner's write bit. Rights that change contents make it writable; the rest make it
    /// read-only.
    /// </summary>
    public class PermissionManager : IPermissionManager
    {
        private const Permissions ChangingRights = Permissions.Write | Permissions.DeleteChild | Permissions.Manage;

        public static PermissionManager Instance { get; } = new PermissionManager();

        private PermissionManager()
        {
        }

        public bool SetFolderPermissions(Permissions permissions, string directoryPath)
        {
            return SetWritable(directoryPath, (permissions & ChangingRights) != 0);
        }

        public bool RevertToInheritedPermissions(string directoryPath)
        {
            return SetWritable(directoryPath, true);
        }

        /// <summary>
        /// Makes a read-only folder writable when the rights ask for it; with restoreAlways it is
        /// read-only again once the result is disposed.
        /// </summary>
        public IDisposable GuaranteeFolderPermissions(Permissions permissions, string directoryPath, bool restoreAlways = true)
        {
            var madeWritable = (permissions & ChangingRights) != 0
                && Directory.Exists(directoryPath)
                && (File.GetAttributes(directoryPath) & FileAttributes.ReadOnly) != 0
                && SetWritable(directoryPath, true);

            return new WritableFolder(madeWritable && restoreAlways ? directoryPath : null);
        }

        private static bool SetWritable(string directoryPath, bool writable)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, directoryPath);
            try
            {
                var folder = new DirectoryInfo(directoryPath);
                folder.Attributes = writable
                    ? folder.Attributes & ~FileAttributes.ReadOnly
                    : folder.Attributes | FileAttributes.ReadOnly;
                return true;
            }
            catch (Exception e)
            {
                trace.Except(e);
                return false;
            }
            finally
            {
                trace.Exit();
            }
        }

        private class WritableFolder : IDisposable
        {
            private string _directoryPath;

            public WritableFolder(string directoryPath)
            {
                _directoryPath = directoryPath;
            }

            public void Dispose()
            {
                if (_directoryPath != null && Directory.Exists(_directoryPath))
                {
                    SetWritable(_directoryPath, false);
                }

                _directoryPath = null;
            }
        }
    }
}
