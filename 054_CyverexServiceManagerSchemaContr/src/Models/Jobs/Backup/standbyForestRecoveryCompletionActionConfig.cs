/*
 * actionConfig subtype with no members of its own, distinguished from its base only by the graph
 * type name it assigns.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class standbyForestRecoveryCompletionActionConfig : actionConfig
    {
        public standbyForestRecoveryCompletionActionConfig() { objectType = "cyverex.graph.standbyForestRecoveryCompletionActionConfig"; }
    }
}
