/*
 * Declares the three link types that connect recovery sites to managed subscriptions and storages,
 * and subscriptions to credentials. Each definition carries a fixed unique id, so the same link
 * type keeps the same identity across runs. Changing a Guid would define a different link type.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ForestRecovery.Schema
{
    public sealed class AzureRecoverySiteLinkBuilder : ILinkDefintionBuilder
    {
        private readonly Guid siteSubscriptionId = new Guid("5c52de38-2dec-4ad9-b4ab-ff55d50a0c7f");
        private readonly Guid subscriptionCredentialsId = new Guid("d6a80c13-8ebc-4da2-800a-f67f6e63173a");
        private readonly Guid siteStorageId = new Guid("66492d72-9255-424a-b422-ccd7e260d013");

        /// <summary>
        /// The storage link sets no BackLink, while the other two each name one.
        /// </summary>
        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            return new LinkDefinition[]
            {
                 new LinkDefinition()
                {
                    // The site-to-subscription link is the only one marked Exclusive, and its back
                    // link is named references.
                    Flags = LinkFlags.Exclusive,
                    LeftType = Constants.SchemaDefinitions.RecoverySitesTable,
                    Relation = "subscription",
                    RightType = Constants.SchemaDefinitions.ManagedSubscriptionsTable,
                    BackLink = "references",
                    UniqueId = siteSubscriptionId
                },
                new LinkDefinition()
                {
                    Flags = LinkFlags.None,
                    LeftType = Constants.SchemaDefinitions.ManagedSubscriptionsTable,
                    Relation = Constants.Relations.Credentials,
                    RightType = "Credentials",
                    UniqueId = subscriptionCredentialsId,
                    BackLink = Constants.Relations.ConnectedSystems
                },
                 new LinkDefinition()
                {
                    Flags = LinkFlags.None,
                    LeftType = Constants.SchemaDefinitions.RecoverySitesTable,
                    Relation = Constants.Relations.Storage,
                    RightType = "Storages",
                    UniqueId = siteStorageId
                }
            };
        }
    }
}
