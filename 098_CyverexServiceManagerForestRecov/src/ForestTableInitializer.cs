/*
 * Declares the schema for the backed-up domain controller and forest tables. RegisterTables maps
 * persistentDomainController and persistentForest to the "Controllers" and "BackupForests" tables,
 * and InitAsync describes their columns and indexes to the database modeler. When the modeler
 * reports an upgrade in progress, InitAsync first registers three steps that add later columns to
 * an existing Controllers table, and only then describes the full current tables. The table names
 * are plain strings repeated in registration, creation and upgrade, so renaming a table means
 * changing every copy.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Initializes the storage tables for backed-up domain controllers and forests.
    /// </summary>
    public sealed class ForestTableInitializer : IStorageInitializer, ITableSchemaBuilder
    {
        private readonly ILog logger;

        /// <summary>
        /// Init the initializer.
        /// </summary>
        public ForestTableInitializer(ILog logger)
        {
            this.logger = logger;
        }

        /// <inheritdoc />
        public void RegisterTables(IEntitySchemaRegistry storageRegistry)
        {
            storageRegistry.RegisterEntity<persistentDomainController>("Controllers", null);
            storageRegistry.RegisterEntity<persistentForest>("BackupForests", null);
        }

        /// <inheritdoc />
        public string Name => "Forest Recovery";

        /// <inheritdoc />
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            // Upgrade steps are registered only during an upgrade and before the table shapes
            // below. On a fresh database, only the two AddTable chains run.
            if (modeler.IsUpgradeInProgress)
                await UpgradeAsync(modeler);

            modeler.AddTable("Controllers", TableTemplate.DirectoryObject)
                .AddDate(nameof(persistentDomainController.collectionDateTime))
                .AddGuid(nameof(persistentDomainController.backupSetId))
                .AddText(nameof(persistentDomainController.osVersion), 450)
                .AddGuid(nameof(persistentDomainController.invocationId))
                .AddText(nameof(persistentDomainController.siteName), 450)
                .AddText(nameof(persistentDomainController.computerDistinguishedName), int.MaxValue)
                .AddText(nameof(persistentDomainController.forestName), 450)
                .AddText(nameof(persistentDomainController.domainName), 450)
                .AddBool(nameof(persistentDomainController.isGC), false, false)
                .AddBool(nameof(persistentDomainController.isRODC), false)
                .AddBool(nameof(persistentDomainController.isDNS), false, false)
                .AddText(nameof(persistentDomainController.fsmoRoles), 450)
                .AddBool(nameof(persistentDomainController.lastSnapshot), false, false)
                .AddText(nameof(persistentDomainController.ipAddress), 16)
                .AddText(nameof(persistentDomainController.osName), int.MaxValue)
                .AddText(nameof(persistentDomainController.hostInfo), int.MaxValue)
                .AddIndex("IX_Controllers_name_time", true, new[] { nameof(persistentDomainController.name), nameof(persistentDomainController.createdDateTime) });

            modeler.AddTable("BackupForests", TableTemplate.DirectoryObject)
                .AddDate(nameof(persistentForest.collectionDateTime))
                .AddUniqueIndex(nameof(persistentForest.name));
        }

        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            // Each call pairs a version number with one step. All four columns these steps add
            // (isDNS, ipAddress, osName, hostInfo) also appear in the Controllers chain, so an
            // upgraded table ends with the same columns as a new one.
            modeler.AddUpgrade(164, UpgradeVersion163);
            modeler.AddUpgrade(165, UpgradeVersion164);
            modeler.AddUpgrade(166, UpgradeVersion165);

            // Registering the steps is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        private void UpgradeVersion163(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Controllers")
                .AddBool("isDNS", false, false);
        }

        private void UpgradeVersion164(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Controllers")
                .AddText("ipAddress", 16)
                .AddText("osName", int.MaxValue);
        }

        private void UpgradeVersion165(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("Controllers")
                .AddText("hostInfo", int.MaxValue);
        }
    }
}
