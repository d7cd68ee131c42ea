using System;

namespace JalvaRa.FileSystem
{
    /// <summary>
    /// Rights on a folder for the current user: the first five are flags, the rest are presets
    /// made of them under the names the callers use.
    /// </summary>
    [Flags]
    public enum Permissions
    {
        Read = 0x1,
        Write = 0x2,
        Execute = 0x4,
        DeleteChild = 0x8,
        // Deleting the folder itself and changing its permissions.
        Manage = 0x10,

        ReadAndExecute = Read | Execute,
        ReadOnly = ReadAndExecute,
        Visible = ReadAndExecute,
        ReadVisible = ReadAndExecute,
        // Nothing can be added to the sync root folder itself.
        RootFolderPermissions = ReadAndExecute,
        // The contents of a job folder can be changed, the job folder itself not.
        JobFolderPermissions = Read | Write | Execute | DeleteChild,
        Normal = JobFolderPermissions,
        FullControlPermissions = Read | Write | Execute | DeleteChild | Manage,
        FullControl = FullControlPermissions,
        FullPermissions = FullControlPermissions,
        FullAccess = FullControlPermissions,
        Modify = FullControlPermissions,
        ReadWriteDelete = FullControlPermissions,
        Privileged = FullControlPermissions
    }

    /// <summary>
    /// Folder permission changes are grouped here by the Permissions presets below.
    /// </summary>
    public interface IPermissionManager
    {
        bool RevertToInheritedPermissions(string directoryPath);
        bool SetFolderPermissions(Permissions permissions, string directoryPath);
        /// <summary>
        /// The returned IDisposable scopes the guarantee; with restoreAlways true, disposing it is
        /// expected to end the guarantee.
        /// </summary>
        IDisposable GuaranteeFolderPermissions(Permissions permissions, string directoryPath, bool restoreAlways = true);
    }
}
