using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using JalvaRa.Diagnostics;

namespace JalvaRa.FileSystem.Windows
{
    /// <summary>
    /// Grants the current user rights on folders through explicit ACL rules that the folder's
    /// contents inherit.
    /// </summary>
    public class PermissionManager : IPermissionManager
    {
        /// <summary>
        /// The only instance; the constructor is private.
        /// </summary>
        public static PermissionManager Instance { get; } = new PermissionManager();

        private PermissionManager()
        {
        }

        /// <summary>
        /// Replaces the user's explicit rules on the folder with the given rights.
        /// </summary>
        public bool SetFolderPermissions(Permissions permissions, string directoryPath)
        {
            // The user's rules are removed before the new ones are added, so rights from an
            // earlier call do not add up with these.
            return ChangeRules(directoryPath, security =>
            {
                // This removes only the explicit allow and deny rules of the current user's SID.
                // Inherited rules and other accounts' rules stay.
                security.PurgeAccessRules(WindowsIdentity.GetCurrent().User);
                foreach (var rule in Rules(permissions))
                {
                    security.AddAccessRule(rule);
                }
            });
        }

        /// <summary>
        /// Drops every explicit rule, so the folder has the rights of its parent again.
        /// </summary>
        public bool RevertToInheritedPermissions(string directoryPath)
        {
            return ChangeRules(directoryPath, security =>
            {
                // The first false turns inheritance from the parent back on. The second argument
                // counts only when the first is true.
                security.SetAccessRuleProtection(false, false);
                // The arguments select explicit rules only; inherited ones cannot be removed here
                // and come from the parent anyway.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    security.RemoveAccessRuleSpecific(rule);
                }
            });
        }

        /// <summary>
        /// Adds the rights; with restoreAlways they are taken back when the result is disposed.
        /// </summary>
        public IDisposable GuaranteeFolderPermissions(Permissions permissions, string directoryPath, bool restoreAlways = true)
        {
            // The rules are built once and handed to the guard, because RemoveAccessRuleSpecific
            // removes only a rule that matches in rights, flags and type.
            var rules = Rules(permissions);
            ChangeRules(directoryPath, security =>
            {
                foreach (var rule in rules)
                {
                    security.AddAccessRule(rule);
                }
            });

            // With restoreAlways false, the caller gets a disposable that does nothing, so the
            // added rights stay.
            return restoreAlways ? (IDisposable)new PermissionGuard(directoryPath, rules) : new KeptPermissions();
        }

        internal void ReleaseGuard(PermissionGuard guard)
        {
            // A deleted folder has nothing left to restore, and reading its ACL would fail.
            if (!Directory.Exists(guard.Directory))
            {
                return;
            }

            ChangeRules(guard.Directory, security =>
            {
                foreach (var rule in guard.Rules)
                {
                    security.RemoveAccessRuleSpecific(rule);
                }
            });
        }

        /// <summary>
        /// Builds a single allow rule for the current user that subfolders and files inherit. For
        /// example, Read | Write gives FileSystemRights.Read | FileSystemRights.Write. With no flag
        /// set, the rights are 0.
        /// </summary>
        private static IList<FileSystemAccessRule> Rules(Permissions permissions)
        {
            FileSystemRights rights = 0;
            if ((permissions & Permissions.Read) != 0)
                rights |= FileSystemRights.Read;
            if ((permissions & Permissions.Write) != 0)
                rights |= FileSystemRights.Write;
            if ((permissions & Permissions.Execute) != 0)
                rights |= FileSystemRights.ExecuteFile;
            if ((permissions & Permissions.DeleteChild) != 0)
                rights |= FileSystemRights.DeleteSubdirectoriesAndFiles;
            if ((permissions & Permissions.Manage) != 0)
                rights |= FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

            return new List<FileSystemAccessRule>
            {
                new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow)
            };
        }

        /// <summary>
        /// Reads the ACL, lets the action edit it and writes it back. Any exception is logged and
        /// turns into false; nothing is rethrown.
        /// </summary>
        private static bool ChangeRules(string directoryPath, Action<DirectorySecurity> change)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, directoryPath);
            try
            {
                var security = Directory.GetAccessControl(directoryPath);
                change(security);
                // Edits to the DirectorySecurity object take effect only once written back here.
                Directory.SetAccessControl(directoryPath, security);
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

        /// <summary>
        /// The result when the rights are to stay: Dispose does nothing.
        /// </summary>
        private class KeptPermissions : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
