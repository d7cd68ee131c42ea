using System;
using System.IO;
using JalvaRa.FileSystem;
using Xunit;

namespace SyncTests
{
    public class PermissionTests
    {
        private static bool IsReadOnly(string path) => (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;

        [Fact]
        public void AGuaranteeMakesAReadOnlyFolderWritableUntilItIsDisposed()
        {
            // A new folder name on each run keeps repeated or parallel runs from sharing a folder.
            var root = Path.Combine(Path.GetTempPath(), "synctests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var manager = PermissionManagerFactory.GetPermissionManager();
                Assert.True(manager.SetFolderPermissions(Permissions.RootFolderPermissions, root));
                Assert.True(IsReadOnly(root));

                // Reading asks for nothing more; deleting children needs a writable folder.
                using (manager.GuaranteeFolderPermissions(Permissions.ReadAndExecute, root))
                {
                    Assert.True(IsReadOnly(root));
                }

                // Only the guarantee for deleting children clears the read-only flag; the flag
                // returns when it is disposed.
                using (manager.GuaranteeFolderPermissions(Permissions.DeleteChild, root))
                {
                    Assert.False(IsReadOnly(root));
                }

                Assert.True(IsReadOnly(root));
                // The job folder permissions leave the folder writable, unlike the root folder
                // permissions.
                Assert.True(manager.SetFolderPermissions(Permissions.JobFolderPermissions, root));
                Assert.False(IsReadOnly(root));
            }
            finally
            {
                // The read-only flag is cleared first so that the recursive delete does not fail
                // on the folder.
                File.SetAttributes(root, FileAttributes.Directory);
                Directory.Delete(root, true);
            }
        }
    }
}
