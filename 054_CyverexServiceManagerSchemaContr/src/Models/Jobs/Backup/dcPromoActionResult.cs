/*
 * Empty agentActionResult subtype whose only content is the graph type name set in its
 * constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class dcPromoActionResult : agentActionResult
    {
        public dcPromoActionResult() { objectType = "cyverex.graph.dcPromoActionResult"; }
    }
}
