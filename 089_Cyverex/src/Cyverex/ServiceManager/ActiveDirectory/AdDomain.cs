/*
 * Represents one directory partition in one of two forms. The placeholder form holds only an id, a
 * DN and an optional connect error. The connected form is built from an AdDomainConnection and
 * keeps its LDAP and GC connections. ForestName, SchemaDn, ConfigurationDn and the operational
 * host names are read through the connection each time, so they are null when no connection is
 * set. The object path is built under MsAdDomains for placeholders and under the forest's
 * partitions for connected instances.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Provider.Contracts;
using System;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal class AdDomain
    {
        public AdDomain(AdDomainConnection domainConnection)
            : this(domainConnection.DomainId, domainConnection.DistinguishedName, domainConnection.ObjectSid, domainConnection.ObjectClass, domainConnection.LdapConnection, domainConnection.GlobalCatalogConnection)
        {
        }

        /// <summary>
        /// Placeholder form: Connection stays null, so Connected is false, and ObjectSid,
        /// DeletedObjectsDn, UniqueDisplayName and GcConnection stay null while IsDomain stays
        /// false.
        /// </summary>
        public AdDomain(string id, string distinguishedName, Exception connectError = null)
        {
            Id = id;
            DistinguishedName = distinguishedName;
            Error = connectError;
            ObjectPath = GraphPath.Build(
                GraphPath.Build(GraphPath.MsAdDomains, Id)
            );
        }

        protected AdDomain(string id, string dn, string sid, string objectClass, IConnection ldapConnection, IConnection globalConnection)
        {
            Id = id;
            DistinguishedName = dn;
            ObjectSid = sid;
            Connection = ldapConnection;
            GcConnection = globalConnection;
            // For example, dn "DC=corp,DC=example" gives "CN=Deleted Objects,DC=corp,DC=example".
            DeletedObjectsDn = "CN=Deleted Objects," + dn;
            // Must run after Connection is assigned, because the configuration and dMD branches
            // read ForestName through it.
            UniqueDisplayName = ConstructUniqueDisplayName(objectClass);
            ObjectPath = GraphPath.Build(
                GraphPath.Build(GraphPath.MsAdForests, Connection?.ForestName, "partitions", Id)
            );
            IsDomain = objectClass == "domainDNS";
        }

        public string Id { get; }
        public string DistinguishedName { get; }
        public string ObjectSid { get; }
        public string ForestName => Connection?.ForestName;
        public string DeletedObjectsDn { get; }
        public string SchemaDn => Connection?.RootDse?.SchemaNamingContext;
        public string ConfigurationDn => Connection?.RootDse?.ConfigurationNamingContext;
        public string ObjectPath { get; }
        public IConnection Connection { get; }
        public IConnection GcConnection { get; }
        public bool Connected => Connection != null;
        public Exception Error { get; }
        public string OperationalDc => Connection?.HostName;
        public string OperationalGc => GcConnection?.HostName;
        public string UniqueDisplayName { get; }
        public bool IsDomain { get; }

        /// <summary>
        /// domainDNS maps the DN to a DNS name through AdUtils. configuration and dMD pair the
        /// forest name with the first DN component's value, so forest "x" and
        /// "CN=Configuration,DC=x" give "x (Configuration)". Any other class falls back to that
        /// component value plus the id.
        /// </summary>
        private string ConstructUniqueDisplayName(string objectClass)
        {
            var displayName = objectClass switch
            {
                "domainDNS" => AdUtils.GetDomainDnsNameFromDn(AdUtils.GetDomainDnFromDn(DistinguishedName)),
                "configuration" => $"{ForestName} ({AdUtils.GetDNComponents(DistinguishedName)[0].Value})",
                "dMD" => $"{ForestName} ({AdUtils.GetDNComponents(DistinguishedName)[0].Value})",
                _ => null
            };

            // The fallback also applies when the domainDNS branch yields null.
            return displayName ?? $"{AdUtils.GetDNComponents(DistinguishedName)[0].Value} - {Id}";
        }
    }
}
