/*
 * Adjusts the result of the effectiveNavigationProperties action for AD root and partition types
 * by hiding one navigation property. After the action runs, it chooses the property to hide from
 * the forest count or from whether the partition is the schema partition. It hides that property
 * by setting its navigationOrder and expandOrder to zero.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.OData.Edm;
    using Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.ActiveDirectory.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using MoreLinq.Extensions;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
    using Cyverex.ServiceManager.Policy.Contracts;

    sealed class PartitionsNavigationPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly IAdDomainManager _DomainManager;
        private readonly IEdmEntityType _AdRoot;
        private readonly IEdmEntityType _AdPartition;

        public PartitionsNavigationPolicy(log4net.ILog logger, ISchema schema, IAdDomainManager domainManager) : 
            base (logger, PolicyType.Decorator, BuiltinPolicyId.PartitionsNavigation)
        {
            _DomainManager = domainManager;
            _AdRoot = schema.GetEntityType("microsoft.ad.msAdRoot");
            _AdPartition
                = schema.GetEntityType("microsoft.ad.msAdPartition");
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Action names compare case-insensitively; every other action passes through
            // unchanged.
            if (!request.Action.Equals("effectiveNavigationProperties", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var navProps = request.GetResponse().Result as IEnumerable<navigationDescriptor>;
            // A result that is not a navigationDescriptor sequence, or is empty, is left alone.
            if (navProps == null
                || !navProps.Any())
            {
                return;
            }

            string propertyToHide = null;
            if (request.EntityType == _AdRoot)
            {
                // Only expose forests if more than one is found
                var forests = await _DomainManager.GetForestsAsync();
                // With two or more forests, domains is hidden and forests stays visible; with
                // exactly one forest, forests is hidden.
                propertyToHide = forests.Count() > 1
                    ? "domains" : "forests";
            }
            else if (request.EntityType == _AdPartition)
            {
                // Hide deletedObjects on the schema partition
                var partitionId = request.Path.GetPartitionId();
                var domain = await _DomainManager.GetByIdAsync(partitionId);
                // The comparison ignores case: the partition counts as the schema partition when
                // its DN matches SchemaDn.
                if (string.Compare(domain.DistinguishedName, domain.SchemaDn, true) == 0)
                { 
                    propertyToHide = "deletedObjects";
                }
            }

            if (!string.IsNullOrEmpty(propertyToHide))
            {
                // Every descriptor whose name matches via Is gets both orders set to zero. Other
                // entity types leave propertyToHide null, so nothing changes.
                navProps.Where(item => item.name.Is(propertyToHide))
                    .ForEach(a => { a.navigationOrder = 0; a.expandOrder = 0; });
            }
        }
    }
}
