/*
 * Command named UpdateNetworkAdapter that carries DNS server addresses for the network adapter.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Update Network Adapter DNS IP Addresses")]
    public class networkAdapterCommand : forestAgentCommand
    {
        public networkAdapterCommand()
        {
            objectType = "cyverex.graph.networkAdapterCommand";
            name = "UpdateNetworkAdapter";
        }

        /// <summary>
        /// This Required list is spelled dnsServerIpAddresses, with a lower-case p, unlike
        /// dnsServerIPAddresses on the check commands.
        /// </summary>
        [Required]
        public string[]? dnsServerIpAddresses
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
    }
}
