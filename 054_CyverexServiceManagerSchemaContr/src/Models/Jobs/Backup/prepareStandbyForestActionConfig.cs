/*
 * actionConfig subtype, not an agent action, with no members beyond those inherited and its own
 * graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class prepareStandbyForestActionConfig : actionConfig
    {
        public prepareStandbyForestActionConfig() { objectType = "cyverex.graph.prepareStandbyForestActionConfig"; }
    }
}
