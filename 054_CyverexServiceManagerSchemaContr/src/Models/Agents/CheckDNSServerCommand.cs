/*
 * Command asking a forest agent to check DNS server availability. The constructor fixes objectType
 * and the name CheckDNSServer.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Check DNS Server Availability")]
    public class checkDNSServerCommand : forestAgentCommand
    {
        public checkDNSServerCommand()
        {
            objectType = "cyverex.graph.checkDNSServerCommand";
            name = "CheckDNSServer";
        }

        /// <summary>
        /// Marked Required, unlike the same-named list on checkIsolationCommand, which is optional.
        /// </summary>
        [Required]
        public string[]? dnsServerIPAddresses
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
    }
}
