/*
 * Resets one directory's permissions to those inherited from its parent directory.
 */
namespace Obrotro.Sync.Unlink.Interfaces
{
    internal interface IIoPermissionsWrapper
    {
        void RevertToInheritedPermissions(string directoryPath);
    }
}
