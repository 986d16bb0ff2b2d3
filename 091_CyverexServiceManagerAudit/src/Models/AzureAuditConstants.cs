/*
 * Fixed string names for Azure audit handling, grouped by kind: spaced labels, object kinds,
 * further type names, and dotted keys.
 */
namespace Cyverex.ServiceManager.Audit.Models
{
    public static class AzureAuditConstants
    {
        /// <summary>
        /// Labels that may contain spaces, unlike the single-word names below.
        /// </summary>
        public static string IncludedUpdatedProperties = "Included Updated Properties";
        public static string KnownNetworksList = "Known Networks List";
        public static string NewManager = "New Manager";
        public static string LiveType = "LiveType";
        public static string IssuerUri = "IssuerUri";
        public static string Default = "Default";
        public static string Capabilities = "Capabilities";

        /// <summary>
        /// Directory object kinds: group, user, service principal, device and application.
        /// </summary>
        public static string Group = "Group";
        public static string User = "User";
        public static string ServicePrincipal = "ServicePrincipal";
        public static string Device = "Device";
        public static string Application = "Application";

        /// <summary>
        /// Further type names, including role definitions, role assignments, administrative units,
        /// managers and requests.
        /// </summary>
        public static string Policy = "Policy";
        public static string Role = "Role";
        public static string AdministrativeUnit = "AdministrativeUnit";
        public static string Directory = "Directory";
        public static string Other = "Other";
        public static string Manager = "Manager";
        public static string RoleDefinition = "RoleDefinition";
        public static string RoleAssignment = "RoleAssignment";
        public static string Request = "Request";

        public static string Provider = "Provider";

        /// <summary>
        /// Dotted names pairing an object kind with its ObjectID or DisplayName field; the
        /// administrative-unit key keeps the full prefix although its constant is named
        /// AdminUnitId.
        /// </summary>
        public static string RoleObjectId = "Role.ObjectID";
        public static string RoleDisplayName = "Role.DisplayName";
        public static string GroupObjectId = "Group.ObjectID";
        public static string GroupDisplayName = "Group.DisplayName";
        public static string AdminUnitId = "AdministrativeUnit.ObjectID";
    }
}
