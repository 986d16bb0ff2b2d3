/*
 * Agent action configuration with no settings of its own; only its graph type name differs.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class updateHostActionConfig : agentActionConfig
    {
        public updateHostActionConfig() { objectType = "cyverex.graph.updateHostActionConfig"; }
    }
}
