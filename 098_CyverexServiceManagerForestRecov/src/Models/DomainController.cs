/*
 * Plain data record for one domain controller: identity, site, forest and domain, role flags, FSMO
 * roles, partitions, database, log and SysVol paths, and DNS and IP settings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class DomainController
    {
        public string Name { get; set; }

        public string OsVersion { get; set; }

        public string OsName { get; set; }

        public string InvocationId { get; set; }

        public string SiteName { get; set; }

        public string ComputerDistinguishedName { get; set; }

        public string ComputerSid { get; set; }

        public string ComputerId { get; set; }

        public string ForestName { get; set; }

        public string DomainName { get; set; }

        public bool IsGC { get; set; }

        public bool IsRODC { get; set; }

        public bool IsDNS { get; set; }

        public string DefaultPartition { get; set; }

        public string[] FsmoRoles { get; set; }

        /// <summary>
        /// Zero when FsmoRoles is null, otherwise the array length, so two roles give 2.
        /// </summary>
        public int FsmoRoleCount => FsmoRoles?.Count() ?? 0;

        public string[] Partitions { get; set; }

        public string ServerDistinguishedName { get; set; }

        public string ServerId { get; set; }

        public string LogsPath { get; set; }

        public string DatabasePath { get; set; }

        public string SysVolPath { get; set; }

        public dnsMetadata DnsMetadata { get; set; }

        public ipConfig IpConfig { get; set; }
    }
}
