/*
 * Names the objectClass values of the domain, configuration, schema and Group Policy container
 * objects. The schema container's class is dMD.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants
{
    /// <summary>
    ///     Active directory class names.
    /// </summary>
    public static class AdClassNames
    {
        public const string DomainDNS = "domainDNS";
        public const string ConfigurationContainer = "configuration";
        public const string SchemaContainer = "dMD";
        public const string GroupPolicyContainer = "groupPolicyContainer";
    }
}
