/*
 * Defines category names as const strings, each written in PascalCase with no spaces, unlike the
 * spaced activity texts used elsewhere.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AzureCoreCategories
    {
        public const string Contact = "Contact";
        public const string DeviceConfiguration = "DeviceConfiguration";
        public const string PermissionGrantPolicy = "PermissionGrantPolicy";
        /// <summary>
        /// Device and DeviceConfiguration are separate categories; an exact match on Device does
        /// not also match DeviceConfiguration.
        /// </summary>
        public const string Device = "Device";
        public const string DirectoryManagement = "DirectoryManagement";
        public const string GroupManagement = "GroupManagement";
        public const string Label = "Label";
        public const string AuthorizationPolicy = "AuthorizationPolicy";
        public const string ApplicationManagement = "ApplicationManagement";
        public const string KerberosDomain = "KerberosDomain";
        public const string Policy = "Policy";
        public const string AdministrativeUnit = "AdministrativeUnit";
        public const string UserManagement = "UserManagement";
        public const string RoleManagement = "RoleManagement";
        public const string Agreement = "Agreement";
    }
}
