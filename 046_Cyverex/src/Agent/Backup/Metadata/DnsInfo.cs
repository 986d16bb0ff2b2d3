/*
 * Holds a DNS configuration snapshot as three arrays: forwarders, zones with their replication and
 * update settings, and delegations from a zone to a child zone's name server.
 */
namespace Cyverex.Agent.Backup.Metadata
{
    public class DnsInfo
    {
        public string[] Forwarders { get; set; }

        public DNSZone[] Zones { get; set; }

        public DNSDelegation[] Delegations { get; set; }
    }

    public class DNSZone
    {
        public string ZoneName { get; set; }
        public string DistinguishedName { get; set; }
        public string DirectoryPartitionName { get; set; }
        public string ReplicationScope { get; set; }
        public string DynamicUpdate { get; set; }
        public string SecureSecondaries { get; set; }
    }

    public class DNSDelegation
    {
        public string ZoneName { get; set; }
        public string ChildZoneName { get; set; }
        public string NameServer { get; set; }
        /// <summary>
        /// This is an array, so one delegation's name server can carry several addresses.
        /// </summary>
        public string[] IPAddress { get; set; }
    }
}
