/*
 * Declares the storage used for product installation history. Entity classes are bound to the
 * ProductInstallationJobs and ProductInstallationMessages tables, and both tables are created with
 * their columns at init. When an upgrade is in progress, a step that adds a column is also
 * registered. Two links are defined: MaintenanceSettings to its jobs through installationHistory,
 * and each job to its messages. The same table names appear in registration, table creation, the
 * upgrade and the links, so a rename must change all of them.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Plugins {

    /// <summary>
    /// Registers database table schema which is used by plugins
    /// </summary>
    public sealed class TableSchemaBuilder : ITableSchemaBuilder, IStorageInitializer, ILinkDefintionBuilder {

        /// <summary>
        /// These constant ids are the UniqueId values of the two link definitions in
        /// GetDefinitions, one id for each link.
        /// </summary>
        private readonly Guid settingsJobs = new Guid("F9822AED-8D68-4653-9610-7148731F9EF9");
        private readonly Guid jobMessages = new Guid("178EC0F5-490F-4467-BC77-CBA93BC3F865");

        /// <summary>
        /// Returns the constant name "ProductInstallation".
        /// </summary>
        public string Name {
            get { return "ProductInstallation"; }
        }

        /// <summary>
        /// Register tables, used by plugins
        /// </summary>
        public void RegisterTables(IEntitySchemaRegistry storageRegistry) {
#pragma warning disable CS0618
            // The table names given here must match the ones used in InitAsync, UpgradeVersion385
            // and GetDefinitions.
            storageRegistry.RegisterEntity<productInstallationJob>("ProductInstallationJobs");
            storageRegistry.RegisterEntity<productInstallationMessage>("ProductInstallationMessages");
#pragma warning restore CS0618
        }

        /// <summary>
        /// The upgrade step is registered before the table definitions below are added, and only
        /// when the modeler reports an upgrade in progress.
        /// </summary>
        public async Task InitAsync(IDatabaseModeler modeler) {
            if (modeler.IsUpgradeInProgress) {
                await UpgradeAsync(modeler);
            }

            // Create tables which stores product installation history
            modeler.AddTable("ProductInstallationJobs")
                .AddName()
                .AddDate(nameof(productInstallationJob.startedDateTime))
                .AddDate(nameof(productInstallationJob.stoppedDateTime))
                .AddText(nameof(productInstallationJob.fromVersion), 20)
                .AddText(nameof(productInstallationJob.toVersion), 20)
                .AddText(nameof(productInstallationJob.resultsPath), 512)
                .AddText(nameof(productInstallationJob.logsArchivePath), 512)
                .AddText(nameof(productInstallationJob.workFolder), 512)
                .AddEnum<executionResult>(nameof(productInstallationJob.result), true, executionResult.none)
                .AddEnum<executionState>(nameof(productInstallationJob.executionState), true, executionState.none)
                .AddGuid(nameof(productInstallationJob.componentId)); // settings component Id
            // Each message stores its job's id in jobId, which the second link uses as its key.
            // Severity defaults to error.
            modeler.AddTable("ProductInstallationMessages")
                .AddText(nameof(productInstallationMessage.message), int.MaxValue)
                .AddEnum<severity>(nameof(productInstallationMessage.severity), true, severity.error)
                .AddGuid(nameof(productInstallationMessage.jobId)); // job Id
        }

        /// <summary>
        /// Registers the step under number 386 with UpgradeVersion385 as its handler. No work is
        /// awaited, so it returns a completed task.
        /// </summary>
        private Task UpgradeAsync(IDatabaseModeler modeler) {
            // Upgrading database from the current version
            modeler.AddUpgrade(386, UpgradeVersion385);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds workFolder with length 512, the same as in InitAsync, so upgraded tables match
        /// newly created ones.
        /// </summary>
        private void UpgradeVersion385(IDatabaseUpgrade upgrade) {
            // Add workFolder column
            upgrade.GetTable("ProductInstallationJobs")
                    .AddText(nameof(productInstallationJob.workFolder), 512);
        }

        /// <summary>
        /// Yields two collection links that can also be navigation targets. RightKey names the
        /// column in the right table that points back to the left record, componentId for jobs and
        /// jobId for messages.
        /// </summary>
        public IEnumerable<LinkDefinition> GetDefinitions() {
            yield return new LinkDefinition() {
                Flags = Storage.Contracts.Models.LinkFlags.Collection | Storage.Contracts.Models.LinkFlags.NavigationTarget,
                LeftType = "MaintenanceSettings",
                Relation = "installationHistory",
                RightType = "ProductInstallationJobs",
                RightKey = nameof(productInstallationJob.componentId),
                UniqueId = settingsJobs
            };

            yield return new LinkDefinition() {
                Flags = Storage.Contracts.Models.LinkFlags.Collection | Storage.Contracts.Models.LinkFlags.NavigationTarget,
                LeftType = "ProductInstallationJobs",
                Relation = "messages",
                RightType = "ProductInstallationMessages",
                RightKey = nameof(productInstallationMessage.jobId),
                UniqueId = jobMessages
            };
        }
    }
}
