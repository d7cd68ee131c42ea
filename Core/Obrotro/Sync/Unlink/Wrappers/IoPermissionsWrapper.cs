/*
 * Walks a directory tree depth-first. On each folder whose access rules are protected from
 * inheritance, it turns inheritance back on and removes the explicit rules. Folders that already
 * inherit are left unchanged, but their subfolders are still visited.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Obrotro.Sync.Unlink.Interfaces;

namespace Obrotro.Sync.Unlink.Wrappers
{
    internal class IoPermissionsWrapper : IIoPermissionsWrapper
    {
        public void RevertToInheritedPermissions(string directoryPath)
        {
            RevertPermissionsOnFolder(directoryPath);
            RevertChildrenFolders(directoryPath);


        }

        private void RevertPermissionsOnFolder(string directoryPath)
        {
            var dInfo = new DirectoryInfo(directoryPath);
            var dSecurity = dInfo.GetAccessControl(AccessControlSections.Access);
            if (dSecurity.AreAccessRulesProtected)
            {
                // Turning protection off lets the parent's rules flow in. The security is re-read
                // after it is applied so the rule list below includes those inherited rules.
                dSecurity.SetAccessRuleProtection(false, true);
                dInfo.SetAccessControl(dSecurity);

                dSecurity = dInfo.GetAccessControl(AccessControlSections.Access);
                foreach (FileSystemAccessRule accessRule in dSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    // Only explicit rules are removed, which leaves the folder with inherited
                    // rules alone.
                    if (!accessRule.IsInherited)
                    {
                        dSecurity.RemoveAccessRule(accessRule);
                    }
                }
                dInfo.SetAccessControl(dSecurity);
            }
        }

        private void RevertChildrenFolders(string directoryPath)
        {
            // The subfolder listing is read in full before any subfolder's access control is
            // changed.
            foreach (var folder in new List<string>(Directory.EnumerateDirectories(directoryPath)))
            {
                RevertPermissionsOnFolder(folder);
                RevertChildrenFolders(folder);
            }
        }
    }
}
