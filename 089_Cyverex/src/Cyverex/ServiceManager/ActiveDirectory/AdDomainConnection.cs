/*
 * Holds one domain's directory identity attributes together with its LDAP and global catalog
 * connections, as settable data with no behavior.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory;

internal sealed class AdDomainConnection
{
    internal string DomainId { get; set; }
    internal string DistinguishedName { get; set; }
    internal string ObjectClass { get; set; }
    internal string ObjectSid { get; set; }
    internal IConnection LdapConnection { get; set; }
    internal IConnection GlobalCatalogConnection { get; set; }
}
