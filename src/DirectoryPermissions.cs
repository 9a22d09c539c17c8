/*
 * Locks and unlocks a directory for the current user by adding or removing an access-denied rule
 * in its ACL. Both public methods read the directory's security descriptor, apply the same freshly
 * built deny rule and write the descriptor back. Because of this, a later EnableAccessPermission
 * removes what DisableAccessPermission added.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JustRealSync
{
    class DirectoryPermissions
    {
        public static void DisableAccessPermission(string dirPath)
        {
            var e = new DirectoryInfo(dirPath);

            // Changes to this descriptor object take effect only when SetAccessControl writes it
            // back at the end.
            var s = e.GetAccessControl();
            var d = GetAccessDenyRule();
            s.AddAccessRule(d);
            e.SetAccessControl(s);
        }
        public static void EnableAccessPermission(string dirPath)
        {
            var e = new DirectoryInfo(dirPath);

            var s = e.GetAccessControl();
            var d = GetAccessDenyRule();
            // Removal matches on identity, control type and rights, so it relies on
            // GetAccessDenyRule producing an identical rule on every call.
            s.RemoveAccessRule(d);
            e.SetAccessControl(s);
        }
        private static FileSystemAccessRule GetAccessDenyRule()
        {
            SecurityIdentifier _sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            FileSystemRights accessRights = FileSystemRights.ListDirectory | FileSystemRights.CreateFiles
                                                                           | FileSystemRights.AppendData |
                                                                           FileSystemRights.ReadExtendedAttributes |
                                                                           FileSystemRights.WriteExtendedAttributes
                                                                           | FileSystemRights.ExecuteFile |
                                                                           FileSystemRights.DeleteSubdirectoriesAndFiles
                                                                           | FileSystemRights.ReadAttributes |
                                                                           FileSystemRights.WriteAttributes |
                                                                           FileSystemRights.Delete |
                                                                           FileSystemRights.ReadPermissions
                                                                           | FileSystemRights.TakeOwnership |
                                                                           FileSystemRights.Synchronize;
            // Targets the account named by Environment.UserName; this constructor sets no
            // inheritance flags, so the rule covers the directory itself but not its children.
            FileSystemAccessRule accessRule =
                new FileSystemAccessRule(Environment.UserName, accessRights, AccessControlType.Deny);
            return accessRule;
        }

    }
}
