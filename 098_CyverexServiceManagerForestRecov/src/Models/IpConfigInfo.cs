/*
 * A host's IP addresses, DNS servers and DNS forwarders, each held as a string array.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class IpConfigInfo
    {
        public string[] IpAddresses { get; set; }

        public string[] DnsServers { get; set; }

        public string[] Forwarders { get; set; }
    }
}
