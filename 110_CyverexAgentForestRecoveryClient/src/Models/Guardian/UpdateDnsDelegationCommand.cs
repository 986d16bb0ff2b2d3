/*
 * Command carrying DNS zone delegations and the host addresses of restored DNS servers.
 */
using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class UpdateDnsDelegationCommand : AgentCommand
    {
        public DnsZoneDelegation[] zoneDelegations { get; set; }
        public HostAddress[] restoredDnsServers { get; set; }
    }
}
