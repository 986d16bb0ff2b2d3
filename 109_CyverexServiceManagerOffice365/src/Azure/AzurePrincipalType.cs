/*
 * Holds the string constants used as principalType values on azurePrincipal.
 */
namespace Cyverex.ServiceManager.Office365.Azure
{
    /// <summary>
    /// Provides the strings that identify the known AzurePrincipal.principalType values.
    /// </summary>
    public class AzurePrincipalType
    {
        public const string User = "User";
        public const string Group = "Group";
        public const string ServicePrincipal = "ServicePrincipal";
        public const string Application = "Application";
        public const string DirectoryObjectOrGroup = "DirectoryObjectOrGroup";
        public const string DirectoryRoleTemplate = "DirectoryRoleTemplate";
        public const string ForeignGroup = "ForeignGroup";
        public const string MSI = "MSI";
        /// <summary>
        /// Matches the literal that AzurePrincipalService assigns when no searchable type finds the
        /// id; User, Group and ServicePrincipal are the types it searches.
        /// </summary>
        public const string Unknown = "Unknown";
        public const string Everyone = "Everyone";
    }
}
