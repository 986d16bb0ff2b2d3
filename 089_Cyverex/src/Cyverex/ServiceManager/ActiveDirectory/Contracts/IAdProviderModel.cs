/*
 * Exposes the OData EDM entity types that describe domains and partitions in the provider model.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IAdProviderModel
    {
        IEdmEntityType DomainType { get; }

        IEdmEntityType PartitionType { get; }
    }
}
