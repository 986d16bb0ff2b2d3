/*
 * Parameterless command that only stamps objectType and the name DisableReplication.
 * enableReplicationCommand is its counterpart, with the name EnableReplication.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Disable AD Replication")]
    public class disableReplicationCommand : forestAgentCommand
    {
        public disableReplicationCommand()
        {
            objectType = "cyverex.graph.disableReplicationCommand";
            name = "DisableReplication";
        }
    }
}
