/*
 * Agent action configuration with no settings of its own; its constructor's graph type name is all
 * that sets it apart.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class installADDSFeatureActionConfig : agentActionConfig
    {
        public installADDSFeatureActionConfig() { objectType = "cyverex.graph.installADDSFeatureActionConfig"; }
    }
}
