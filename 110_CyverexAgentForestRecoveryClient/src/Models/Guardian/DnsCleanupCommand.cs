/*
 * Command carrying removed controller names, removed IP addresses and restored controller host
 * addresses as arrays.
 */
using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class DnsCleanupCommand : AgentCommand
    {
        public string[] removedDCs { get; set; }
        public string[] removedIPs { get; set; }
        public HostAddress[] restoredControllers { get; set; }
    }
}
