/*
 * Empty agentActionResult subtype that differs from its base only by the graph type name its
 * constructor assigns.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class backupInfoActionResult : agentActionResult
    {
        public backupInfoActionResult() { objectType = "cyverex.graph.backupInfoActionResult"; }
    }
}
