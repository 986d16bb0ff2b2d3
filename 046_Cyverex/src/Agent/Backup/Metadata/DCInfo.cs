/*
 * Flat record of one directory server, as described by its own fields: its names and distinguished
 * names, addresses, ports, OS build, roles, partitions and site, plus three file-system paths.
 */
namespace Cyverex.Agent.Backup.Metadata
{
    public class DCInfo
    {
        public string ComputerObjectDN { get; set; }
        public string DefaultPartition { get; set; }
        public string Domain { get; set; }
        public bool Enabled { get; set; }
        public string Forest { get; set; }
        public string HostName { get; set; }
        public string InvocationId { get; set; }
        public string IPv4Address { get; set; }
        public string IPv6Address { get; set; }
        public bool IsGlobalCatalog { get; set; }
        public bool IsReadOnly { get; set; }
        public int LdapPort { get; set; }
        public string Name { get; set; }
        public string NTDSSettingsObjectDN { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemHotfix { get; set; }
        public string OperatingSystemServicePack { get; set; }
        public string OperatingSystemVersion { get; set; }
        /// <summary>
        /// The roles are kept as raw integers, so their meaning depends on the numbering used by
        /// whatever fills this record.
        /// </summary>
        public int[] OperationMasterRoles { get; set; }
        /// <summary>
        /// Partitions holds one string per partition, separate from the single DefaultPartition
        /// value above.
        /// </summary>
        public string[] Partitions { get; set; }
        public string ServerObjectDN { get; set; }
        public string ServerObjectGuid { get; set; }
        public string Site { get; set; }
        public int SslPort { get; set; }

        /// <summary>
        /// These path fields are plain strings; nothing in this class checks that the paths exist.
        /// </summary>
        public string ADLogsPath { get; set; }
        public string ADDatabasePath { get; set; }

        public string SysVolPath { get; set; }
    }
}
