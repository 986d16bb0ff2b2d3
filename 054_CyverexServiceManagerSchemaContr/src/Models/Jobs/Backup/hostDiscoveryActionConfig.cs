/*
 * Empty subtype of workflowActionConfig, unlike the agent actions here, set apart only by its
 * graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class hostDiscoveryActionConfig : workflowActionConfig
    {
        public hostDiscoveryActionConfig() { objectType = "cyverex.graph.hostDiscoveryActionConfig"; }
    }
}
