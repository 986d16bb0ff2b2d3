/*
 * Agent action configuration without members of its own, set apart only by its graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class postRestoreActionConfig : agentActionConfig
    {
        public postRestoreActionConfig() { objectType = "cyverex.graph.postRestoreActionConfig"; }
    }
}
