/*
 * Supplies a fixed set of link definitions for the forest recovery storage types. GetDefinitions
 * builds a new array on each call. Each entry pairs a left type, a relation name and a right type,
 * and takes one of the GUID fields below as its UniqueId. Some entries also set Flags, a RightKey
 * or a BackLink; entries that leave out Flags take the property's default. The builder holds no
 * state beyond these readonly GUIDs, so repeated calls give definitions with equal contents.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.ForestRecovery.Schema
{
    /// <summary>
    /// Forest recovery links definitions builder.
    /// </summary>
    public sealed class ForestRecoveryLinkBuilder : ILinkDefintionBuilder
    {
        /// <summary>
        /// Each GUID is parsed from a string literal when the builder is constructed, so a
        /// malformed literal would make the constructor throw a FormatException.
        /// </summary>
        private readonly Guid jobControllersId = new Guid("894B11B7-9831-44EC-9877-7212204BF255");
        private readonly Guid jobStoragesId = new Guid("BDC749CE-D8D3-4E22-94FE-F7C03ABA3192");
        /// <summary>
        /// Backs the JobSettings-to-JobHistory executionHistory link. It differs from jobStoragesId
        /// only in its first character, so take care to keep the two distinct when editing either
        /// value.
        /// </summary>
        private readonly Guid dcSettingsHistoryId = new Guid("FDC749CE-D8D3-4E22-94FE-F7C03ABA3192");
        private readonly Guid dcRecoveryBackupId = new Guid("81C56CA0-1AC0-422B-BEEE-8D92ADDBDD59");
        /// <summary>
        /// Backs the BackupSets 'controllers' collection link. The same relation name 'controllers'
        /// is also used on Jobs with jobControllersId, so only the left type tells the two links
        /// apart.
        /// </summary>
        private readonly Guid backupcontrollersId = new Guid("770F3E05-B0D8-4D9E-BB82-0FEEB3535A96");
        /// <summary>
        /// Backs the single Jobs-to-RecoverySites recoverySite link, which sets no Flags.
        /// sitePlanId, by contrast, backs the deployedSites collection between the same two types,
        /// keyed by recoveryPlanId with the back link recoveryPlan.
        /// </summary>
        private readonly Guid planSiteId = new Guid("AE6F6A08-7377-4327-84B0-CC0630B9D3E3");
        private readonly Guid sitePlanId = new Guid("5332550C-E46D-4ED6-98F2-85E066350B3B");
        private readonly Guid dcBackupAgentId = new Guid("11DAED1D-E395-44A1-A29F-F5FD811836A3");
        private readonly Guid standbyForestSiteId = new Guid("C2DFF076-D691-4133-92A9-13F3CCBD3F61");
        private readonly Guid siteSettingsSubscriptionId = new Guid("BA14D9A8-7596-443B-9C2A-4DED32C333D6");
        private readonly Guid standbyForeSitesId = new Guid("ACE254F9-D10A-45DE-BC2F-0664CFA9650D");
        /// <summary>
        /// These two GUIDs back the two RecoverySites-to-Messages links, deploymentMessages and
        /// healthCheckMessages, which differ only in relation name and id.
        /// </summary>
        private readonly Guid siteDeployMessages = new Guid("82116A89-302D-45CC-9F9A-6A29453FA8E8");
        private readonly Guid healthMessages = new Guid("E56987E8-CE36-45E1-ACFC-B6D1F2A225B2");

        /// <summary>
        /// Initializes a new instance of the <see cref="ForestRecoveryLinkBuilder"/> class.
        /// </summary>
        public ForestRecoveryLinkBuilder()
        {
        }

        /// <summary>
        /// Gets the definitions.
        /// </summary>
        /// <returns>Returns the links definitions.</returns>
        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            // A fresh array and fresh LinkDefinition objects are created per call, so a caller
            // that changes a returned definition affects only its own copy.
            return new[]
            {
                new LinkDefinition
                {
                    // The properties are set in a different order from entry to entry. This has no
                    // effect, because each object initializer simply assigns independent
                    // properties.
                    Flags = LinkFlags.Unique,

                    LeftType = "Jobs",

                    Relation = "controllers",

                    UniqueId = this.jobControllersId,

                    RightType = "JobSettings",
                },

                new LinkDefinition
                {
                    Flags = LinkFlags.Unique,

                    LeftType = "Jobs",

                    Relation = "storages",

                    RightType = "Storages",

                    UniqueId = this.jobStoragesId,
                },

                new LinkDefinition
                {
                    Flags = LinkFlags.Unique,

                    Relation = "executionHistory",

                    UniqueId = this.dcSettingsHistoryId,

                    LeftType = "JobSettings",

                    RightType = "JobHistory",
                },

                new LinkDefinition
                {
                    Flags = LinkFlags.None,

                    LeftType = "JobSettings",

                    Relation = "backup",

                    RightType = "BackupSets",

                    UniqueId = this.dcRecoveryBackupId,
                },

                new LinkDefinition
                {
                    Flags = LinkFlags.KeyLink | LinkFlags.Collection | LinkFlags.HasBacklink,

                    LeftType = "BackupSets",

                    Relation = "controllers",

                    RightType = "Controllers",

                    UniqueId = this.backupcontrollersId,

                    RightKey = "backupSetId",
                },

                new LinkDefinition
                {
                    LeftType = "Jobs",

                    Relation = "recoverySite",

                    RightType = "RecoverySites",

                    UniqueId = this.planSiteId,
                },

                new LinkDefinition
                {
                    Flags = LinkFlags.None | LinkFlags.Collection |
                        LinkFlags.HasBacklink | LinkFlags.KeyLink,

                    LeftType = "Jobs",

                    Relation = "deployedSites",

                    RightType = "RecoverySites",

                    UniqueId = this.sitePlanId,

                    RightKey = "recoveryPlanId",

                    BackLink = "recoveryPlan",
                },

                new LinkDefinition
                {
                    LeftType = "JobSettings",

                    Relation = "sourceHost",

                    RightType = "ManagedHosts",

                    UniqueId = this.dcBackupAgentId,
                },

                new LinkDefinition
                {
                    LeftType = "Jobs",

                    Relation = "recoverySiteSettings",

                    RightType = "JobSettings",

                    UniqueId = this.standbyForestSiteId,
                },

                new LinkDefinition
                {
                    LeftType = "JobSettings",

                    Relation = "subscription",

                    RightType = "ManagedSubscriptions",

                    UniqueId = this.siteSettingsSubscriptionId,
                },

                new LinkDefinition
                {
                    Flags = LinkFlags.Unique,

                    LeftType = "RecoverySites",

                    Relation = "deploymentMessages",

                    UniqueId = this.siteDeployMessages,

                    RightType = "Messages",
                },

                new LinkDefinition
                {
                    Flags = LinkFlags.Unique,

                    LeftType = "RecoverySites",

                    Relation = "healthCheckMessages",

                    UniqueId = this.healthMessages,

                    RightType = "Messages",
                },
            };
        }
    }
}
