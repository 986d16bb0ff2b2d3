/*
 * Agent action configuration with no settings of its own; only the graph type name from its
 * constructor sets it apart.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class disableGlobalCatalogActionConfig : agentActionConfig
    {
        public disableGlobalCatalogActionConfig() { objectType = "cyverex.graph.disableGlobalCatalogActionConfig"; }
    }
}
