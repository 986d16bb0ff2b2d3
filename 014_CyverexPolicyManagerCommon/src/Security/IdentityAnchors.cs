/*
 * Attribute names used as identity anchors, grouped as a shared name, Microsoft 365 names and
 * Windows directory names.
 */
namespace Cyverex.PolicyManager.Common.Security
{
    /// <summary>
    /// Security constants
    /// </summary>
    public static class IdentityAnchors
    {
        /// <summary>
        /// Sits at the top level, outside both nested groups.
        /// </summary>
        public const string UserPrincipalName = "userPrincipalName";

        /// <summary>
        /// Anchor attributes
        /// </summary>
        public static class Ms365
        {
            /// <summary>
            /// The string values must match the attribute names exactly, including case, as in
            /// onPremisesSecurityIdentifier and sAMAccountName.
            /// </summary>
            public const string Id = "id"; // Immutable
            public const string OnPremisesUserPrincipalName = "onPremisesUserPrincipalName";
            public const string OnPremisesSecurityIdentifier = "onPremisesSecurityIdentifier";
        }

        /// <summary>
        /// Anchor attributes
        /// </summary>
        public static class Win
        {
            public const string SamAccountName = "sAMAccountName";
        }
    }
}
