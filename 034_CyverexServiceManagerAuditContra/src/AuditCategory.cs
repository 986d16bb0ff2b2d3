/*
 * Maps readable member names to the activity text of common directory operations such as sign-in,
 * membership changes and object changes.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AuditCategory
    {
        /// <summary>
        /// Member names differ from their values; for example, LoggedIn holds Sign in, so look up
        /// by the value text, not by the member name.
        /// </summary>
        public const string LoggedIn = "Sign in";
        public const string PasswordReset = "Password reset";
        public const string UpdatedProperties = "Update properties";
        public const string AddMemberToGroup = "Add to group";
        public const string AddMemberToRole = "Add to role";
        public const string AddMember = "Add member(s)";
        public const string RemoveMember = "Remove member(s)";
        public const string RemoveMemberFromRole = "Remove from role";
        public const string RemoveMemberFromGroup = "Remove from group";
        public const string MoveObject = "Move object";
        public const string CreateObject = "Create object";
        public const string DeleteObject = "Delete object";
    }
}
