/*
 * An AdDomain built from a partition's context values that uses the given domain's GC connection
 * as both its LDAP and its GC connection.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class ReadOnlyDomain : AdDomain
    {
        public ReadOnlyDomain(Partition partition, AdDomain globalCatalogDomain)
            : base(partition.ContextId, partition.ContextName, partition.ContextSid, partition.ContextClassName, globalCatalogDomain.GcConnection, globalCatalogDomain.GcConnection)
        {
        }
    }
}
