using System;

namespace JalvaRa.FileSystem
{
    public enum Permissions
    {
        RootFolderPermissions = 0,
        JobFolderPermissions = 1,
        FullControlPermissions = 2
    }

    /// <summary>
    /// Folder permission changes are grouped here by the Permissions presets below.
    /// </summary>
    public interface IPermissionManager
    {
        bool RevertToInheritedPermissions(string directoryPath);
        bool SetFolderPermissions(Permissions permissions, string directoryPath);
        /// <summary>
        /// The returned IDisposable scopes the guarantee; with autoRelease true, disposing it is
        /// expected to end the guarantee.
        /// </summary>
        IDisposable GuaranteeFolderPermissions(Permissions permissions, string directoryPath, bool autoRelease = true);
    }
}
