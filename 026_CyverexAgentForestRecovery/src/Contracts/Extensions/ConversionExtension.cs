/*
 * Maps agent-side host and domain-controller records into backup metadata objects, and maps
 * Severity onto MessageSeverity. ConvertMachineInfo builds a HostInfo and calls the
 * IPConfiguration and DnsInfo converters. It also calls ConvertControllerInfo when controller data
 * is present. The DNS converter uses the reflection-based ConvertGeneric for zones and
 * delegations. Each converter returns null for null input, so missing sections stay null rather
 * than becoming empty.
 */
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Common.Contracts;

namespace Cyverex.Agent.ForestRecovery.Contracts.Extensions
{
    using System;
    using System.Linq;
    using System.Reflection;
    using Cyverex.Agent.Backup.Metadata;
    using Cyverex.Agent.ForestRecovery.Contracts.Models;

    public static class ConversionExtension
    {
        /// <summary>
        /// Copies scalar fields one to one, then turns numeric role codes into FsmoRole flags.
        /// </summary>
        public static DomainControllerMetadata ConvertControllerInfo(this DCInfo dc)
        {
            if (dc is null)
            {
                return null;
            }
            DomainControllerMetadata dcInfo =
                new DomainControllerMetadata()
                {
                    name = dc.HostName,
                    computerDistinguishedName = dc.ComputerObjectDN,
                    defaultPartition = dc.DefaultPartition,
                    partitions = dc.Partitions,
                    domainName = dc.Domain,
                    forestName = dc.Forest,
                    isGC = dc.IsGlobalCatalog,
                    isRODC = dc.IsReadOnly,
                    serverId = dc.ServerObjectGuid,
                    siteName = dc.Site,
                    invocationId = dc.InvocationId,
                    osVersion = dc.OperatingSystemVersion,
                    osName = dc.OperatingSystem,
                    ipAddress = dc.IPv4Address,
                    serverDistinguishedName = dc.ServerObjectDN,
                    sysVolPath = dc.SysVolPath,
                    databasePath = dc.ADDatabasePath,
                    logsPath = dc.ADLogsPath
                };
            // Role codes map as follows: 0 is PDC emulator, 1 is RID master, 2 is infrastructure
            // master, 3 is schema master and 4 is domain naming master. Any other code is ignored.
            // For example, roles [0, 1] set pDCEmulator | rIDMaster, which is 4 + 8 = 12.
            if (dc.OperationMasterRoles != null)
            {
                if (dc.OperationMasterRoles.Contains(3))
                {
                    dcInfo.fsmoRoles |= FsmoRole.schemaMaster;
                }
                if (dc.OperationMasterRoles.Contains(4))
                {
                    dcInfo.fsmoRoles |= FsmoRole.domainNamingMaster;
                }
                if (dc.OperationMasterRoles.Contains(0))
                {
                    dcInfo.fsmoRoles |= FsmoRole.pDCEmulator;
                }
                if (dc.OperationMasterRoles.Contains(1))
                {
                    dcInfo.fsmoRoles |= FsmoRole.rIDMaster;
                }
                if (dc.OperationMasterRoles.Contains(2))
                {
                    dcInfo.fsmoRoles |= FsmoRole.infrastructureMaster;
                }
            }
            return dcInfo;
        }

        public static HostInfo ConvertMachineInfo(this MachineInfo machine)
        {
            if (machine is null)
            {
                return null;
            }
            HostInfo hostInfo =
                new HostInfo()
                {
                    hostName = machine.HostName,
                    osVersion = machine.OsVersion,
                    systemId = machine.SystemId,
                    ipConfig = machine.IPConfiguration?.Convert(),
                    dnsMetadata = machine.DnsConfig?.Convert()
                };
            // Domain and forest names come only from DCInfo, so for a machine without controller
            // data this method leaves those HostInfo fields unassigned.
            if (machine.DCInfo != null)
            {
                hostInfo.domainName = machine.DCInfo.Domain;
                hostInfo.forestName = machine.DCInfo.Forest;
                hostInfo.dcInfo = machine.DCInfo.ConvertControllerInfo();
            }
            return hostInfo;
        }

        /// <summary>
        /// Flattens all adapters into one address list and one DNS server list, each deduplicated
        /// with default equality in first-seen order. For example, adapters with DNS servers [a, b]
        /// and [b] yield [a, b]. An adapter with a null address or no DNS servers adds nothing to
        /// that list.
        /// </summary>
        public static IpConfig? Convert(this IPConfiguration[] ipConfigs)
        {
            if (ipConfigs is null)
            {
                return null;
            }

            var ipConfig = new IpConfig()
            {
                ipAddresses = ipConfigs.Where(m => m.IPAddress != null).Select(m => m.IPAddress!).Distinct().ToArray(),
                dnsServers = ipConfigs
                    .Where(m => m.DNSServers?.Any() == true)
                    .SelectMany(m => m.DNSServers!)
                    .Distinct().ToArray()
            };
            return ipConfig;
        }

        public static DnsMetadata? Convert(this DnsInfo dns)
        {
            if (dns is null)
            {
                return null;
            }
            // Forwarders pass through unchanged. Zones and delegations are rebuilt element by
            // element through ConvertGeneric, and a null source list stays null.
            var dnsMetadata = new DnsMetadata()
            {
                forwarders = dns.Forwarders,
                zones = dns.Zones?.Select(m => m.ConvertGeneric<DnsZone>()).ToArray(),
                delegations = dns.Delegations?.Select(m => m.ConvertGeneric<DnsDelegation>()).ToArray()
            };
            return dnsMetadata;
        }

        /// <summary>
        /// Creates a new T and copies each public property of the input's runtime type onto the T
        /// property with the same name, ignoring case. Values are assigned as they are, so a name
        /// match with an incompatible type, or a target property without a setter, makes SetValue
        /// throw. Properties that exist only on T keep their constructor defaults.
        /// </summary>
        public static T? ConvertGeneric<T>(this object input) where T : new()
        {
            if (input is null)
              return default(T);

            T instance = new T();
            // Iterate through properties of the input object
            foreach (var prop in input?.GetType().GetProperties() ?? Array.Empty<PropertyInfo>())
            {
                var outProp = instance.GetType().GetProperty(prop.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                var value = prop.GetValue(input, null);

                // Skip properties that the target type does not have
                if (outProp == null)
                {
                    continue;
                }

                // Set the value of the other property
                outProp.SetValue(instance, value);
            }

            return instance;
        }

        /// <summary>
        /// Only Informational, Error, Warning, Debug and Success are mapped; any other Severity
        /// value returns none.
        /// </summary>
        public static MessageSeverity Convert(this Severity severity)
        {
            if (severity == Severity.Informational)
            {
                return MessageSeverity.informational;
            }

            if (severity == Severity.Error)
            {
                return MessageSeverity.error;
            }
            if (severity == Severity.Warning)
            {
                return MessageSeverity.warning;
            }
            if (severity == Severity.Debug)
            {
                return MessageSeverity.debug;
            }
            if (severity == Severity.Success)
            {
                return MessageSeverity.success;
            }
            return MessageSeverity.none;
        }
    }
}
