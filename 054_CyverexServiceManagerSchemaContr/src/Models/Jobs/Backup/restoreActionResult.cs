/*
 * Empty actionResult subtype whose only content is the graph type name set in its constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class restoreActionResult : actionResult
    {
        public restoreActionResult() { objectType = "cyverex.graph.restoreActionResult"; }
    }
}
