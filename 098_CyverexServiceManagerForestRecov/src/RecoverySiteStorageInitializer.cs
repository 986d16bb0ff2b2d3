/*
 * Declares the schema for cloud recovery sites and managed subscriptions. RegisterTables binds
 * cloudRecoverySite to "RecoverySites" and cloudSubscription to "ManagedSubscriptions", and
 * InitAsync describes both tables to the database modeler. During an upgrade, InitAsync first
 * registers twelve versioned steps that move an older database forward. These steps add, rename,
 * drop and retype columns, backfill values with raw T-SQL, and delete link definitions. Several
 * steps give existing rows a value different from the column default, so rows that existed at
 * upgrade time are marked as failed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Initializes the storage tables for cloud recovery sites and managed subscriptions.
    /// </summary>
    public sealed class RecoverySiteStorageInitializer : IStorageInitializer, ITableSchemaBuilder
    {
        private readonly ILog logger;

        /// <summary>
        /// Init the initializer.
        /// </summary>
        public RecoverySiteStorageInitializer(ILog logger)
        {
            this.logger = logger;
        }

        /// <inheritdoc />
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<cloudRecoverySite>("RecoverySites", null);
            storageRegistry.RegisterEntity<cloudSubscription>("ManagedSubscriptions", null);
        }

        /// <inheritdoc />
        public string Name => "Recovery Sites";

        /// <inheritdoc />
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            if (modeler.IsUpgradeInProgress)
                await UpgradeAsync(modeler);

            // Unlike the other tables, this one uses the PersistentEntity template plus an
            // explicit 450-character name column. Each of the three status columns is an int whose
            // default is its enum's none member, the same default the upgrade steps give through
            // AddEnum.
            modeler.AddTable("RecoverySites", TableTemplate.PersistentEntity)
                .AddName(450)
                .AddText(nameof(cloudRecoverySite.resourceGroup), 450)
                .AddText(nameof(cloudRecoverySite.region), 50)
                .AddText(nameof(cloudRecoverySite.vmSize), 50)
                .AddText(nameof(cloudRecoverySite.availabilityZone), 30)
                .AddText(nameof(cloudRecoverySite.vnetAddresses), 18)
                .AddText(nameof(cloudRecoverySite.adminUserName), 25)
                .AddText(nameof(cloudRecoverySite.adminPassword), 128)
                .AddBool(nameof(cloudRecoverySite.deployBastion), false, false)
                .AddBool(nameof(cloudRecoverySite.deployVmPublicIp), false, false)
                .AddDate(nameof(cloudRecoverySite.lastDeployedDateTime), true)
                .AddText(nameof(cloudRecoverySite.deployedMachines), int.MaxValue)
                .AddText(nameof(cloudRecoverySite.relayConnectionString), 450)
                .AddText(nameof(cloudRecoverySite.storageAccountName), 450)
                .AddText(nameof(cloudRecoverySite.storageAccountKey), 450)
                .AddText(nameof(cloudRecoverySite.deploymentResult), int.MaxValue)
                .AddText(nameof(cloudRecoverySite.uniqueResourcePrefix), 20)
                .AddBool(nameof(cloudRecoverySite.isStanbyForest), false, false)
                .AddGuid(nameof(cloudRecoverySite.recoveryPlanId))
                .AddInt(nameof(cloudRecoverySite.deploymentStatus), false, (int)cloudSiteDeploymentStatus.none)
                .AddInt(nameof(cloudRecoverySite.lastHealthCheckResult), false, (int)executionResult.none)
                .AddInt(nameof(cloudRecoverySite.recoveryStatus), false, (int)cloudSiteRecoveryStatus.none)
                .AddText(nameof(cloudRecoverySite.objectType), 450)
                .AddIndex("IX_RecoverySites_name_time", true, new[] { nameof(cloudRecoverySite.name), nameof(cloudRecoverySite.createdDateTime) });

            // The unique index rejects a second row with the same subscriptionId. The
            // 100-character length and false flag are the same settings UpgradeVersion353
            // reapplies.
            modeler.AddTable("ManagedSubscriptions", TableTemplate.DirectoryObject)
                .AddText(nameof(cloudSubscription.subscriptionId), 100, false)
                .AddText(nameof(cloudSubscription.objectType), 450)
                .AddUniqueIndex(nameof(cloudSubscription.subscriptionId));
        }

        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            // Versions are listed in ascending order, from 169 to 358.
            modeler.AddUpgrade(169, UpgradeVersion168);
            modeler.AddUpgrade(171, UpgradeVersion170);
            modeler.AddUpgrade(174, UpgradeVersion173);
            modeler.AddUpgrade(176, UpgradeVersion175);
            modeler.AddUpgrade(179, UpgradeVersion178);
            modeler.AddUpgrade(252, UpgradeVersion251);
            modeler.AddUpgrade(256, UpgradeVersion255);
            modeler.AddUpgrade(264, UpgradeVersion263);
            modeler.AddUpgrade(267, UpgradeVersion266);
            modeler.AddUpgrade(352, UpgradeVersion351);
            modeler.AddUpgrade(354, UpgradeVersion353);
            modeler.AddUpgrade(358, UpgradeVersion357);

            return Task.CompletedTask;
        }

        private void UpgradeVersion168(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("RecoverySites")
                .AddText(nameof(cloudRecoverySite.deployedMachines), int.MaxValue);
        }

        private void UpgradeVersion170(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("RecoverySites")
                .AddText(nameof(cloudRecoverySite.adminUserName), 25)
                .AddText(nameof(cloudRecoverySite.adminPassword), 128);
        }

        private void UpgradeVersion173(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("RecoverySites")
                .AddBool(nameof(cloudRecoverySite.deployVmPublicIp), false, false);
        }

        private void UpgradeVersion175(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("RecoverySites")
                .AddText(nameof(cloudRecoverySite.deploymentResult), int.MaxValue);
        }

        private void UpgradeVersion178(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("RecoverySites")
                .AddText(nameof(cloudRecoverySite.uniqueResourcePrefix), 20);
        }

        private void UpgradeVersion251(IDatabaseUpgrade upgrade)
        {
            // The LastDeployed column is renamed to lastDeployedDateTime, and two new columns are
            // added. The raw update then fills recoveryPlanId for each site with LeftId from the
            // Links row whose RightId is the site's id and whose TypeId is the LinkDefinition id
            // for the given UniqueId. A site with no such link gets NULL from the scalar subquery.
            upgrade.GetTable("RecoverySites")
                .RenameColumn("LastDeployed", nameof(cloudRecoverySite.lastDeployedDateTime))
                .AddBool(nameof(cloudRecoverySite.isStanbyForest), false, false)
                .AddGuid(nameof(cloudRecoverySite.recoveryPlanId))
                .RawUpdateCommand($"{nameof(cloudRecoverySite.recoveryPlanId)} = (SELECT LeftId from Links WHERE RightId = [RecoverySites].[id] AND TypeId = (SELECT id from LinkDefinition WHERE UniqueId = 'AE6F6A08-7377-4327-84B0-CC0630B9D3E3'))");
        }

        private void UpgradeVersion255(IDatabaseUpgrade upgrade)
        {
            // The column defaults to none, but the update text has no WHERE clause. So every site
            // present at this point is set to failed, while sites created later start at none.
            upgrade.GetTable("RecoverySites")
                .AddEnum<cloudSiteDeploymentStatus>(nameof(cloudRecoverySite.deploymentStatus), false, cloudSiteDeploymentStatus.none)
                .RawUpdateCommand($"{nameof(cloudRecoverySite.deploymentStatus)} = {(int)cloudSiteDeploymentStatus.failed}");
        }

        private void UpgradeVersion263(IDatabaseUpgrade upgrade)
        {
            // Link definitions with relation deployedSites are deleted before RecoverySites is
            // reshaped.
            upgrade.GetTable("LinkDefinition").RawCommand("DELETE FROM [LinkDefinition] WHERE [Relation] = 'deployedSites'");
            upgrade.GetTable("RecoverySites")
                .RemoveColumnContraints(nameof(cloudRecoverySite.lastHealthCheckResult))
                .RemoveColumn(nameof(cloudRecoverySite.lastHealthCheckResult))
                .AddEnum<executionResult>(nameof(cloudRecoverySite.lastHealthCheckResult), false, executionResult.none)
                .RawUpdateCommand($"{nameof(cloudRecoverySite.lastHealthCheckResult)} = {(int)executionResult.failure}")
                .AddEnum<cloudSiteRecoveryStatus>(nameof(cloudRecoverySite.recoveryStatus), false, cloudSiteRecoveryStatus.none)
                .RawUpdateCommand($"{nameof(cloudRecoverySite.recoveryStatus)} = {(int)cloudSiteRecoveryStatus.failed}");
        }

        private void UpgradeVersion266(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("RecoverySites")
                .AddText(nameof(cloudRecoverySite.categories), int.MaxValue);
        }

        private void UpgradeVersion351(IDatabaseUpgrade upgrade)
        {
            // ManagedSubscriptions gains two unbounded text columns and a disabled flag.
            upgrade.GetTable("ManagedSubscriptions")
                .AddText(nameof(cloudSubscription.description), int.MaxValue)
                .AddText(nameof(cloudSubscription.categories), int.MaxValue)
                .AddBool(nameof(cloudSubscription.disabled), false, false);
        }

        private void UpgradeVersion353(IDatabaseUpgrade upgrade)
        {
            // Both columns are reset to 450 characters with the flag true, the same lengths the
            // create chain uses.
            upgrade.GetTable("RecoverySites")
                .SetTextColumn(nameof(cloudRecoverySite.resourceGroup), 450, true)
                .SetTextColumn(nameof(cloudRecoverySite.storageAccountName), 450, true);

            // The index is dropped before subscriptionId is altered, because SQL Server does not
            // allow altering a column an index depends on. The unique index is rebuilt right after
            // the change.
            upgrade.GetIndexByColumns("ManagedSubscriptions", nameof(cloudSubscription.subscriptionId)).Drop();
            // Only rows whose objectType is still NULL get the fixed type string, so values
            // already set are kept.
            upgrade.GetTable("ManagedSubscriptions")
                .SetTextColumn(nameof(cloudSubscription.subscriptionId), 100, false)
                .AddUniqueIndex(nameof(cloudSubscription.subscriptionId))
                .AddObjectType()
                .RawUpdateCommand("objectType = 'cyverex.graph.azureSubscription' WHERE objectType IS NULL");

            upgrade.GetTable("RecoverySites")
                .AddObjectType()
                .RawUpdateCommand("objectType = 'cyverex.graph.azureRecoverySite' WHERE objectType IS NULL");
        }

        private void UpgradeVersion357(IDatabaseUpgrade upgrade)
        {
            // The 30-character length matches the create chain.
            upgrade.GetTable("RecoverySites")
                .AddText(nameof(cloudRecoverySite.availabilityZone), 30);
        }
    }
}
