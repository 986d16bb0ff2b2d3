using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cyverex.SuspendTool.Extension.AD
{
    /// <summary>
    /// Gives an account access to a folder on a share (a suspended user's home folder for the manager),
    /// and takes it away again on undo.
    /// </summary>
    public class ShareHelper
    {
        /// <summary>
        /// Lets the account change the folder and everything under it.
        /// </summary>
        public void GrantNTFSPermissions(string path, SecurityIdentifier sid)
        {
            var folder = new DirectoryInfo(path);
            DirectorySecurity security = folder.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            folder.SetAccessControl(security);
        }

        /// <summary>
        /// Removes every rule that names the account.
        /// </summary>
        public void RevokeNTFSPermissions(string path, SecurityIdentifier sid)
        {
            var folder = new DirectoryInfo(path);
            DirectorySecurity security = folder.GetAccessControl();
            security.PurgeAccessRules(sid);
            folder.SetAccessControl(security);
        }
    }
}
