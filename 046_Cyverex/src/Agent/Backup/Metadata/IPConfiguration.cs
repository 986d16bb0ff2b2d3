/*
 * Describes one named network interface with a single IP address string, network category and DNS
 * server list.
 */
namespace Cyverex.Agent.Backup.Metadata
{
    public class IPConfiguration
    {
        public string Name { get; set; }
        public string IPAddress { get; set; }

        public string NetworkCategory { get; set; }
        public string[] DNSServers { get; set; }

    }
}
