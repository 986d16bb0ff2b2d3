/*
 * Command named InitialReplication whose only property, the optional replicationPartners, lists
 * partners as strings. When that property is null, the command carries no partner list.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Initial Replication")]
    public class initialReplicationCommand : forestAgentCommand
    {
        public initialReplicationCommand()
        {
            objectType = "cyverex.graph.initialReplicationCommand";
            name = "InitialReplication";
        }

        public string[]? replicationPartners
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
    }
}
