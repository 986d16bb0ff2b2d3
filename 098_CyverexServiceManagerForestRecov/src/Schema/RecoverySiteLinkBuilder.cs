/*
 * Supplies three link definitions for recovery sites: a site's subscription, that subscription's
 * credentials, and a site's storage. Each one takes a fixed GUID from the fields below as its
 * UniqueId, and GetDefinitions returns a new array on each call.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.ForestRecovery.Schema
{
    /// <summary>
    /// Recovery sites links definitions builder.
    /// </summary>
    public sealed class RecoverySiteLinkBuilder : ILinkDefintionBuilder
    {
        /// <summary>
        /// These GUIDs are parsed from string literals at construction, so a malformed literal
        /// would make the constructor throw a FormatException.
        /// </summary>
        private readonly Guid siteSubscriptionId = new Guid("5c52de38-2dec-4ad9-b4ab-ff55d50a0c7f");
        private readonly Guid subscriptionCredentialsId = new Guid("d6a80c13-8ebc-4da2-800a-f67f6e63173a");
        private readonly Guid siteStorageId = new Guid("66492d72-9255-424a-b422-ccd7e260d013");

        /// <summary>
        /// Initializes a new instance of the <see cref="RecoverySiteLinkBuilder"/> class.
        /// </summary>
        public RecoverySiteLinkBuilder()
        {
        }

        /// <summary>
        /// Gets the definitions.
        /// </summary>
        /// <returns>Returns the links definitions.</returns>
        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            return new[]
            {
                new LinkDefinition
                {
                    // Only the subscription link sets Flags explicitly, to None; the credentials
                    // and storage links keep the property default. Only the first two links name a
                    // BackLink.
                    LeftType = "RecoverySites",

                    Relation = "subscription",

                    RightType = "ManagedSubscriptions",

                    UniqueId = this.siteSubscriptionId,

                    Flags = LinkFlags.None,

                    BackLink = "references",
                },

                new LinkDefinition
                {
                    LeftType = "ManagedSubscriptions",

                    Relation = "credentials",

                    RightType = "Credentials",

                    UniqueId = this.subscriptionCredentialsId,

                    BackLink = "connectedSystems",
                },

                new LinkDefinition
                {
                    LeftType = "RecoverySites",

                    Relation = "storage",

                    RightType = "Storages",

                    UniqueId = this.siteStorageId,
                },
            };
        }
    }
}
