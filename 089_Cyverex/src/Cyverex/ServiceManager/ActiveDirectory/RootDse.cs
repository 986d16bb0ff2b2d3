/*
 * Reads the server's rootDSE with a single base-scope LDAP search. It exposes the naming contexts,
 * DNS host name and global catalog readiness as read-only properties. Instances can only be
 * created through CreateAsync.
 */
using EnsureThat;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    /// <summary>Class dedicated to retriving RootDSE.</summary>
    internal sealed class RootDse
    {
        /// <summary>
        /// Only these attributes are requested, so any new property needs its attribute name added
        /// here as well.
        /// </summary>
        public static readonly string[] RootDseAttributes = new string[] {
            "configurationNamingContext", "defaultNamingContext", "dnsHostName", "isGlobalCatalogReady", "rootDomainNamingContext", "schemaNamingContext", "namingContexts" };

        /// <summary>
        /// Private so that an instance exists only after CreateAsync has read the server.
        /// </summary>
        private RootDse()
        {
        }

        public string ConfigurationNamingContext { get; private set; }

        public string DefaultNamingContext { get; private set; }

        public string DnsHostName { get; private set; }

        public bool IsGlobalCatalogReady { get; private set; }

        public string[] NamingContexts { get; private set; }

        public string RootDomainNamingContext { get; private set; }

        public string SchemaNamingContext { get; private set; }

        public static async Task<RootDse> CreateAsync(AdConnection connection)
        {
            EnsureArg.IsNotNull(connection, nameof(connection));

            // A null base DN with base scope and the filter objectClass=* addresses the rootDSE
            // entry itself.
            var request = new SearchRequest(
                    distinguishedName: null,
                    ldapFilter: "(objectClass=*)",
                    searchScope: SearchScope.Base,
                    attributeList: RootDseAttributes);

            var response = await connection.ExecuteAsync<SearchResponse>(request);

            var result = new RootDse();
            // Each returned entry overwrites every property, so with several entries the last one
            // wins; with none, the properties keep their defaults of null and false.
            foreach (SearchResultEntry entry in response.Entries)
            {
                result.ConfigurationNamingContext = entry.Attributes.GetStringValue("configurationNamingContext");
                result.DefaultNamingContext = entry.Attributes.GetStringValue("defaultNamingContext");
                result.DnsHostName = entry.Attributes.GetStringValue("dnsHostName");
                result.NamingContexts = entry.Attributes.GetStringValues("namingContexts");
                result.IsGlobalCatalogReady = entry.Attributes.GetBoolValue("isGlobalCatalogReady");
                result.RootDomainNamingContext = entry.Attributes.GetStringValue("rootDomainNamingContext");
                result.SchemaNamingContext = entry.Attributes.GetStringValue("schemaNamingContext");
            }

            return result;
        }
    }
}
