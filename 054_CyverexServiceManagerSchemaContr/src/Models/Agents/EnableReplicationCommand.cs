/*
 * Pairs with disableReplicationCommand. Its constructor only sets objectType and the name
 * EnableReplication.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Enable AD Replication")]
    public class enableReplicationCommand : forestAgentCommand
    {
        public enableReplicationCommand()
        {
            objectType = "cyverex.graph.enableReplicationCommand";
            name = "EnableReplication";
        }
    }
}
