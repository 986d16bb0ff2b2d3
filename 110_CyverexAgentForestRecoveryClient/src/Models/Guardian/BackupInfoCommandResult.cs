/*
 * Result describing the directory context of a host: host and DNS names, NetBIOS domain name,
 * domain and forest functional levels, site, domain GUID and SID, and default partition. The SID
 * is held as a string and the GUID as a Guid value, and the constructor sets this type's
 * @odata.type tag.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using System;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class BackupInfoCommandResult : AgentCommandResult
    {
        public BackupInfoCommandResult()
        {
            this.odataType = "#cyverex.graph.backupInfoCommandResult";
        }
        public string hostName { get; set; }
        public string dnsDomainName { get; set; }
        public string dnsForestName { get; set; }
        public string netBiosDomainName { get; set; }
        public FunctionalLevel domainMode { get; set; }
        public FunctionalLevel forestMode { get; set; }
        public string siteName { get; set; }
        public Guid domainGuid { get; set; }
        public string domainSid { get; set; }
        public string defaultPartition { get; set; }
    }
}
