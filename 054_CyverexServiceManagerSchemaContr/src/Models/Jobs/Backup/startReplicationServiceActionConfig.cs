/*
 * Agent action configuration with no members of its own, distinguished from agentActionConfig only
 * by its graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class startReplicationServiceActionConfig : agentActionConfig
    {
        public startReplicationServiceActionConfig() { objectType = "cyverex.graph.startReplicationServiceActionConfig"; }
    }
}
