/*
 * Turns several different stored and live domain controller records into the one DomainController
 * model, with a separate overload for each source type. Each converter returns null for a null
 * source and copies only the fields that its source carries. The other members are left null or
 * false, so a converted controller is only as complete as its source. ConvertHostInfo fills the
 * most fields: it takes paths, partitions and DNS metadata from host info. IsCompleteInfo then
 * tells whether such detail, judged by a database path, is present.
 */
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Linq;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions
{
    public static class ControllerExtension
    {
        /// <summary>
        /// Only the database path is checked, so a controller that has a name and addresses but no
        /// database path counts as incomplete, and a null controller returns false.
        /// </summary>
        public static bool IsCompleteInfo(this DomainController dc)
        {
            return !string.IsNullOrEmpty(dc?.DatabasePath);
        }

        /// <summary>
        /// Builds a controller from a saved record; no database path is assigned here. The IpConfig
        /// always holds a one-element array, even when the saved address is null.
        /// </summary>
        public static DomainController ConvertControllerInfo(this persistentDomainController saved)
        {
            return (saved == null) ? null : new DomainController()
            {
                Name = saved.name,
                ComputerDistinguishedName = saved.computerDistinguishedName,
                DomainName = saved.domainName,

                ForestName = saved.forestName,

                FsmoRoles = saved.fsmoRoles,
                InvocationId = saved.invocationId,
                IsGC = saved.isGC,
                IsRODC = saved.isRODC,
                IsDNS = saved.isDNS,
                OsVersion = saved.osVersion,
                OsName = saved.osName,
                IpConfig = new ipConfig()
                {
                    ipAddresses = new[] { saved.ipAddress },
                },
                SiteName = saved.siteName,
                ComputerId = null,
                ComputerSid = null,
                DefaultPartition = null,
                Partitions = null,
                ServerDistinguishedName = null,
                ServerId = null,
            };
        }

        /// <summary>
        /// Uses the controller's original OS version and IP address from recovery settings; the GC,
        /// RODC and DNS flags are forced to false because the settings do not carry them.
        /// </summary>
        public static DomainController ConvertControllerInfo(this forestRecoveryDCSettings saved)
        {
            return (saved == null) ? null : new DomainController()
            {
                Name = saved.name,
                ComputerDistinguishedName = null,
                DomainName = saved.domainName,

                ForestName = saved.forestName,

                FsmoRoles = null,
                InvocationId = null,
                IsGC = false,
                IsRODC = false,
                IsDNS = false,
                OsVersion = saved.originalOsVersion,
                OsName = null,
                IpConfig = new ipConfig()
                {
                    ipAddresses = new[] { saved.originalIpAddress },
                },
                SiteName = saved.siteName,
                ComputerId = null,
                ComputerSid = null,
                DefaultPartition = null,
                Partitions = null,
                ServerDistinguishedName = null,
                ServerId = null,
            };
        }

        /// <summary>
        /// Copies computer identity and invocation ID from the live object; IpConfig, OsName and
        /// IsDNS are not assigned here.
        /// </summary>
        public static DomainController ConvertControllerInfo(this domainController live)
        {
            return (live == null) ? null : new DomainController()
            {
                Name = live.name,
                ComputerDistinguishedName = live.computerDistinguishedName,
                DomainName = live.domainName,
                ForestName = live.forestName,
                FsmoRoles = null,
                InvocationId = live.invocationId,
                IsGC = live.isGC,
                IsRODC = false,
                OsVersion = live.osVersion,
                SiteName = live.siteName,
                ComputerId = live.computerId,
                ComputerSid = live.computerSid,
                DefaultPartition = null,
                Partitions = null,
                ServerDistinguishedName = null,
                ServerId = null,
            };
        }

        /// <summary>
        /// Returns null unless both the host info and its dcInfo are present; only this converter
        /// fills the partition list, DNS metadata and the database, log and SysVol paths.
        /// </summary>
        public static DomainController ConvertHostInfo(this hostInfo hostMeta)
        {
            if (hostMeta?.dcInfo == null)
            {
                return null;
            }
            var dcMeta = hostMeta?.dcInfo;
            var dc = new DomainController()
            {
                Name = dcMeta.name,
                ComputerDistinguishedName = dcMeta.computerDistinguishedName,
                DomainName = dcMeta.domainName,

                ForestName = dcMeta.forestName,

                FsmoRoles = FsmoRoleNames.ToNames(dcMeta.fsmoRoles),
                InvocationId = dcMeta.invocationId,
                IsGC = dcMeta.isGC,
                IsRODC = dcMeta.isRODC,
                IsDNS = dcMeta.partitions?.Any(a => a.StartsWith("DC=DomainDNSZones", System.StringComparison.OrdinalIgnoreCase) || a.StartsWith("DC=ForestDNSZones", System.StringComparison.OrdinalIgnoreCase)) ?? false,
                OsVersion = dcMeta.osVersion,
                OsName = dcMeta.osName,
                SiteName = dcMeta.siteName,
                ComputerId = dcMeta.computerId,
                ComputerSid = dcMeta.computerSid,
                DefaultPartition = dcMeta.defaultPartition,
                Partitions = dcMeta.partitions,
                ServerDistinguishedName = dcMeta.serverDistinguishedName,
                ServerId = dcMeta.serverId,
                DatabasePath = dcMeta.databasePath,
                LogsPath = dcMeta.logsPath,
                SysVolPath = dcMeta.sysVolPath,
            };

            if (hostMeta.ipConfig != null)
            {
                dc.IpConfig = hostMeta.ipConfig;

                if (!string.IsNullOrEmpty(dcMeta.ipAddress))
                {
                    // order the preferred ip address at the head of the list
                    dc.IpConfig.ipAddresses = dc.IpConfig?.ipAddresses?.OrderByDescending(a => a.Equals(dcMeta.ipAddress))?.ToArray();
                }
            }
            else
            {
                // Without a host IP configuration, the list falls back to the single address from
                // dcInfo.
                dc.IpConfig = new ipConfig()
                {
                    ipAddresses = new[] { dcMeta.ipAddress },
                };
            }

            dc.DnsMetadata = hostMeta.dnsMetadata;
            return dc;
        }
    }
}
