/*
 * Defines a server model, derived from managedSystem, whose properties read and write through the
 * inherited GetMember and SetMember helpers instead of backing fields. It holds a password
 * credential, connectors and two partition arrays, plus a scheduler tagged Computed and a tenant
 * and domain list tagged System.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync
{
    public class azureSyncServer : managedSystem
    {
        public passwordCredential credential
        {
            get => GetMember<passwordCredential>();
            set => SetMember(value);
        }

        public azureSyncConnector[] connectors
        {
            get => GetMember<azureSyncConnector[]>();
            set => SetMember(value);
        }

        /// <summary>
        /// connectorDomains is typed as azureSyncPartition, while partitions and domains both use
        /// managedPartition and are separate members.
        /// </summary>
        public azureSyncPartition[] connectorDomains
        {
            get => GetMember<azureSyncPartition[]>();
            set => SetMember(value);
        }

        public managedPartition[] partitions
        {
            get => GetMember<managedPartition[]>();
            set => SetMember(value);
        }

        [Computed]
        public azureSyncScheduler scheduleSettings
        {
            get => GetMember<azureSyncScheduler>();
            set => SetMember(value);
        }

        [System]
        public managedTenant tenant
        {
            get => GetMember<managedTenant>();
            set => SetMember(value);
        }

        [System]
        public managedPartition[] domains
        {
            get => GetMember<managedPartition[]>();
            set => SetMember(value);
        }
    }
}
