/*
 * Agent action configuration without members of its own, distinguished from agentActionConfig only
 * by its graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class disableIsolationActionConfig : agentActionConfig
    {
        public disableIsolationActionConfig() { objectType = "cyverex.graph.disableIsolationActionConfig"; }
    }
}
