/*
 * Names of policy configuration nodes, used as lookup keys, so code refers to a constant rather
 * than repeating a literal.
 */
namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// present policy configuration node names defined in schema
    /// </summary>
    public static class PolicyConfigNames
    {
        public const string AttributesUpdatePolicy = "AttributesUpdatePolicy";
        public const string MoveObjectPolicy = "MoveObjectPolicy";
        /// <summary>
        /// This value differs from its field name: lookups through RemoveFromGroupsPolicy use the
        /// node name GroupMembershipPolicy.
        /// </summary>
        public const string RemoveFromGroupsPolicy = "GroupMembershipPolicy";
        public const string GeneralUserSuspendPolicy = "GeneralUserSuspendPolicy";
        public const string UndoGeneralUserSuspendPolicy = "UndoGeneralUserSuspendPolicy";
        public const string SetPrimaryGroupPolicy = "SetPrimaryGroupPolicy";
        public const string GeneralGroupSuspendPolicy = "GeneralGroupSuspendPolicy";
        public const string UndoGeneralGroupSuspendPolicy = "UndoGeneralGroupSuspendPolicy";
        public const string CleanupGroupMembershipPolicy = "CleanupGroupMembershipPolicy";
        public const string RetentionPolicy = "RetentionPolicy";
    }
}
