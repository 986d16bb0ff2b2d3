/*
 * Supplies three storage link definitions: tenants and domains each link to credentials, and
 * managed hosts link to auxiliary files through a "logsArchive" relation.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Configuration
{
    public sealed class ConfigLinkDefintionBuilder : ILinkDefintionBuilder
    {
        /// <summary>
        /// Fixed GUIDs give each link the same UniqueId on every call and in every instance.
        /// </summary>
        private readonly Guid tenantCredsId = new ("407EE15D-46E3-49E3-8FAD-AE1CEB646541");
        private readonly Guid domainCredId = new("22209AB1-BF88-4A35-9151-86A4C72FB143");
        private readonly Guid hostLogsId = new("13FE7253-C3F6-42FC-9AAC-8CF6CA8BF29C");

        /// <summary>
        /// A new array is built on each call.
        /// </summary>
        public IEnumerable<LinkDefinition> GetDefinitions() => new LinkDefinition[]
        {
            new LinkDefinition
            {
                // Only the tenant link combines CascadeDelete with Unique. The domain link is
                // Unique only, the host link has no flags and no BackLink, and both credential
                // links share the BackLink name "connectedSystems".
                Flags = LinkFlags.CascadeDelete | LinkFlags.Unique,
                LeftType = "Tenants",
                Relation = "credentials",
                RightType = "Credentials",
                UniqueId = tenantCredsId,
                BackLink = "connectedSystems",
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Unique,
                LeftType = "Domains",
                Relation = "credential",
                RightType = "Credentials",
                UniqueId = domainCredId,
                BackLink = "connectedSystems",
            },
            new LinkDefinition
            {
                Flags = LinkFlags.None,
                LeftType = "ManagedHosts",
                Relation = "logsArchive",
                RightType = "AuxiliaryFiles",
                UniqueId = hostLogsId,
            },
        };
    }
}
