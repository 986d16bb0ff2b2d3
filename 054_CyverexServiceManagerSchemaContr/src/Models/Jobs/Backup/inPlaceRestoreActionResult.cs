/*
 * Empty agentActionResult subtype whose only content is the graph type name its constructor sets.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class inPlaceRestoreActionResult : agentActionResult
    {
        public inPlaceRestoreActionResult() { objectType = "cyverex.graph.inPlaceRestoreActionResult"; }
    }
}
