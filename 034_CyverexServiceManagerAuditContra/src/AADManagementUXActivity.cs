/*
 * Defines fixed activity-name strings for bulk and policy operations, grouped under nested static
 * classes by the kind of object the activity targets. Nothing here runs at run time: callers read
 * the values as constants to compare with, or to assign to, an activity name. Most bulk operations
 * come as a pair of texts with the same stem, one marked started and one marked finished. Every
 * member is const, so its value is copied into any assembly that reads it, and a changed value
 * reaches that assembly only after it is rebuilt.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AADManagementUXActivity
    {
        /// <summary>
        /// Started and finished markers for adding members to, and removing members from, an
        /// administrative unit in bulk.
        /// </summary>
        public static class AdministrativeUnit
        {
            /// <summary>
            /// Each even-numbered Op member holds the finished text, and the next odd member holds
            /// the started text of the same operation, so a changed stem must be changed in both.
            /// </summary>
            public const string Op0 = "Bulk add members to administrative unit - finished (bulk)";
            public const string Op1 = "Bulk add members to administrative unit - started (bulk)";
            public const string Op2 = "Bulk remove members from administrative unit - finished (bulk)";
            public const string Op3 = "Bulk remove members from administrative unit - started (bulk)";
        }
        public static class Device
        {
            public const string DownloadDevicesFinishedBulk = "Download devices - finished (bulk)";
            public const string DownloadDevicesStartedBulk = "Download devices - started (bulk)";
        }
        /// <summary>
        /// Download and export markers for the directory; the Op numbering skips 10 and 11 because
        /// those positions are taken by the two named users members.
        /// </summary>
        public static class Directory
        {
            public const string Op0 = "Bulk download hardware tokens - finished (bulk)";
            public const string Op1 = "Bulk download hardware tokens - started (bulk)";
            public const string Op2 = "Download registration and reset events - finished (bulk)";
            public const string Op3 = "Download registration and reset events - started (bulk)";
            public const string Op4 = "Download role assignments - finished (bulk)";
            public const string Op5 = "Download role assignments - started (bulk)";
            public const string Op6 = "Download service principals - finished (bulk)";
            public const string Op7 = "Download service principals - started (bulk)";
            public const string Op8 = "Download user registration details - finished (bulk)";
            public const string Op9 = "Download user registration details - started (bulk)";
            /// <summary>
            /// Same text as User.DownloadUsersFinishedBulk, so a matched value alone cannot show
            /// which of the two classes it came from.
            /// </summary>
            public const string DownloadUsersFinishedBulk = "Download users - finished (bulk)";
            public const string DownloadUsersStartedBulk = "Download users - started (bulk)";
            public const string Op12 = "Export summary data - finished (bulk)";
            public const string Op13 = "Export summary data - started (bulk)";
        }
        public static class Group
        {
            public const string Op0 = "Bulk import group members - finished (bulk)";
            public const string Op1 = "Bulk import group members - started (bulk)";
            public const string Op2 = "Bulk remove group members - finished (bulk)";
            public const string Op3 = "Bulk remove group members - started (bulk)";
            public const string Op4 = "Download group members - finished (bulk)";
            public const string Op5 = "Download group members - started (bulk)";
            public const string DownloadGroupsFinishedBulk = "Download groups - finished (bulk)";
            public const string DownloadGroupsStartedBulk = "Download groups - started (bulk)";
        }
        /// <summary>
        /// Policy holds single actions, with no started and finished pairs.
        /// </summary>
        public static class Policy
        {
            public const string AddBlockedUser = "Add blocked user";
            public const string AddBypassUser = "Add bypass user";
            public const string ClearBlockOnUser = "Clear block on user";
            public const string RemoveBypassedUser = "Remove bypassed user";
            public const string UpdateSignInRiskPolicy = "Update Sign-In Risk Policy";
            public const string Op5 = "Update User Risk and MFA Registration Policy";
        }

        /// <summary>
        /// User holds bulk create, delete, invite and restore pairs that follow the same
        /// finished-then-started order.
        /// </summary>
        public static class User
        {
            public const string Op0 = "Bulk create users - finished (bulk)";
            public const string Op1 = "Bulk create users - started (bulk)";
            public const string Op2 = "Bulk delete users - finished (bulk)";
            public const string Op3 = "Bulk delete users - started (bulk)";
            public const string Op4 = "Bulk invite users - finished (bulk)";
            public const string Op5 = "Bulk invite users - started (bulk)";
            public const string Op6 = "Bulk restore deleted users - finished (bulk)";
            public const string Op7 = "Bulk restore deleted users - started (bulk)";
            public const string DownloadUsersFinishedBulk = "Download users - finished (bulk)";
            public const string DownloadUsersStartedBulk = "Download users - started (bulk)";
        }
    }
}
