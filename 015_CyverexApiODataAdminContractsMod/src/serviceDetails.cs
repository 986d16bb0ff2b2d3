/*
 * Snapshot of a service host: name, version, CPU model and cores, installed RAM, server role, and
 * collections of components, extensions, settings, licenses, managed system counts, install
 * history and replication partners.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class serviceDetails
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string CpuModel { get; set; }
        public int CpuCores { get; set; }
        public long RamInstalled { get; set; }
        public string ServerRole { get; set; }
        public IEnumerable<serviceComponent> InstalledComponents { get; set; }
        public IEnumerable<@extension> Extensions { get; set; }
        /// <summary>
        /// ServiceSettings is the only IQueryable here; the other collections are IEnumerable.
        /// </summary>
        public IQueryable<serviceSetting> ServiceSettings { get; set; }

        public IEnumerable<licenseSubscription> LicenseSubscriptions { get; set; }
        public IEnumerable<managedSystemCounter> ManagedSystemsTotals { get; set; }
        public IEnumerable<managedSystemCounter> ManagedSystemsCounters { get;set; }
        public IEnumerable<installHistory> InstallHistory { get; set; }
        public IEnumerable<replicationPartner> ReplicationPartners { get; set; }
    }
}
