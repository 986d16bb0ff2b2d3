/*
 * Aggregates one host's name, OS version string, system id, per-interface IP settings, DNS
 * configuration and DCInfo record.
 */
namespace Cyverex.Agent.Backup.Metadata
{
    public class MachineInfo
    {
        public string HostName { get; set; }

        public string OsVersion { get; set; }

        public string SystemId { get; set; }

        public IPConfiguration[] IPConfiguration { get; set; }

        public DnsInfo DnsConfig { get; set; }
        
        public DCInfo DCInfo { get; set; }
    }

}
