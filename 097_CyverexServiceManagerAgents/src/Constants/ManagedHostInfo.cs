/*
 * Data carrier for facts about a managed host, returned by the host-info and host-update lookups;
 * every property starts null.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Agents.Constants
{
    public class ManagedHostInfo
    {
        public string Name { get; set; }
        public string SystemId { get; set; }
        public string[] IpAddresses { get; set; }
        public string Domain { get; set; }
        public string Forest { get; set; }
        /// <summary>
        /// Uses the configuration schema model imported above, not a type from this namespace.
        /// </summary>
        public cloudVirtualMachine VmInfo { get; set; }
        public string OsVersion { get; set; }

        public ManagedHostInfo()
        { }
    }
}
