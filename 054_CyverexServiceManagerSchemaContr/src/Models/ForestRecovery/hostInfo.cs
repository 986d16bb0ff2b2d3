/*
 * Describes one host: its naming within a domain and forest, OS version, a system id, and nested
 * objects for domain controller details, DNS configuration, IP settings and virtual machine
 * information. hostInfo is the shared hub of the forest recovery models: agentInfo,
 * backupSetMetadata and persistentDomainController each hold one, so a change to this type changes
 * what all of them carry.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class hostInfo : GraphObject
    {
        public string hostName
        {
            get { return GetMember<string>("hostName"); }
            set
            {
                SetMember(value, "hostName");
            }
        }

        public string domainName
        {
            get { return GetMember<string>("domainName"); }
            set
            {
                SetMember(value, "domainName");
            }
        }

        public string forestName
        {
            get { return GetMember<string>("forestName"); }
            set
            {
                SetMember(value, "forestName");
            }
        }

        public string osVersion
        {
            get { return GetMember<string>("osVersion"); }
            set
            {
                SetMember(value, "osVersion");
            }
        }

        public string systemId
        {
            get { return GetMember<string>("systemId"); }
            set
            {
                SetMember(value, "systemId");
            }
        }

        /// <summary>
        /// dcInfo nests a full domainControllerMetadata, which repeats fields such as domainName,
        /// forestName and osVersion found on this class. The two sets of values are not kept in
        /// sync here.
        /// </summary>
        public domainControllerMetadata dcInfo
        {
            get { return GetMember<domainControllerMetadata>("dcInfo"); }
            set
            {
                SetMember(value, "dcInfo");
            }
        }

        public dnsMetadata dnsMetadata
        {
            get { return GetMember<dnsMetadata>("dnsMetadata"); }
            set
            {
                SetMember(value, "dnsMetadata");
            }
        }

        public ipConfig ipConfig
        {
            get { return GetMember<ipConfig>("ipConfig"); }
            set
            {
                SetMember(value, "ipConfig");
            }
        }

        /// <summary>
        /// vmInfo uses cloudVirtualMachine from the Configuration namespace imported above.
        /// </summary>
        public cloudVirtualMachine vmInfo
        {
            get { return GetMember<cloudVirtualMachine>("vmInfo"); }
            set
            {
                SetMember(value, "vmInfo");
            }
        }
    }
}
