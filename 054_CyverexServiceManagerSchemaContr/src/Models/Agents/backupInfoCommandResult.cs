/*
 * Domain identity read from a backup: host name, DNS domain and forest names, NetBIOS domain name,
 * domain and forest functional levels, site, domain GUID and SID, and default partition. Most of
 * these share names and types with the fields of alternateRestoreCommand. The constructor replaces
 * the inherited type tag with its own.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class backupInfoCommandResult : forestAgentCommandResult
    {
        public backupInfoCommandResult()
        {
            objectType = "cyverex.graph.backupInfoCommandResult";
        }

        public string hostName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string dnsDomainName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string dnsForestName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string netBiosDomainName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// domainMode and forestMode both use functionalLevel, so one type describes both the
        /// domain level and the forest level.
        /// </summary>
        public functionalLevel domainMode
        {
            get { return GetMember<functionalLevel>(); }
            set { SetMember(value); }
        }

        public functionalLevel forestMode
        {
            get { return GetMember<functionalLevel>(); }
            set { SetMember(value); }
        }

        public string siteName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Guid is a value type and cannot be null, unlike the string members around it.
        /// </summary>
        public Guid domainGuid
        {
            get { return GetMember<Guid>(); }
            set { SetMember(value); }
        }

        public string domainSid
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string defaultPartition
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
