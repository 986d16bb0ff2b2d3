using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    /// <summary>
    /// Active Directory helper for alerting related tasks.
    /// </summary>
    internal sealed class ActiveDirectoryAlerting : IActiveDirectoryAlerting
    {
        /// <summary>
        /// Tags identify alerts for create-or-update and for dismissal, so raising and dismissing
        /// must produce the same string for the same partition.
        /// </summary>
        private const string schemaLoadTag = "AdSchemaLoad{0}";
        private const string partitionAccessTag = "AdPartitionAccess{0}";
        private readonly ILog logger;
        private readonly IAlertActionsBuilder alertActionsBuilder;
        private readonly ISystemAlertsService systemAlertsService;

        /// <summary>
        /// Initializes an instance of the <see cref="ActiveDirectoryAlerting"/> class.
        /// </summary>
        public ActiveDirectoryAlerting(ILog logger,
            IAlertActionsBuilder alertActionsBuilder,
            ISystemAlertsService systemAlertsService)
        {
            this.logger = logger;
            this.alertActionsBuilder = alertActionsBuilder;
            this.systemAlertsService = systemAlertsService;
        }

        /// <summary>
        /// Raises an alert when a schema load of a forest fails.
        /// </summary>
        /// <param name="partition">The AD partition that failed.</param>
        /// <param name="error">The error that happened when trying to read the schema.</param>
        public Task AlertForestSchemaLoadAsync(AdDomain partition, Exception error)
        {
            // The forest alert reads partition.ForestName without a null check, so the partition
            // must not be null; the error may be null.
            logger.Warn($"Schema load failed. Forest: {partition.ForestName}", error);

            var tag = GetSchemaLoadTag(partition);
            var uiText = string.Format(Messages.AD_ForestSchemaLoadFailed, partition.ForestName, error?.Message);
            var actions = this.alertActionsBuilder.BuildGraphReference(
                GraphPath.Build(GraphPath.Domains, partition.Id),
                "cyverex.graph.managedPartition",
                Messages.Alerting_ClickForDetails,
                false);

            return this.CreateAlertAsync(uiText, actions, tag);
        }

        /// <summary>
        /// Raises an alert when loading the schema for an AD domain fails.
        /// </summary>
        /// <param name="partition">The AD partition that failed.</param>
        public Task AlertPartitionAccessAsync(AdDomain partition)
        {
            // With no partition or no recorded error there is nothing to report, and no alert is
            // raised.
            if (partition?.Error == null)
            {
                return Task.CompletedTask;
            }

            logger.Warn($"Failed to access partition {partition.DistinguishedName} while loading schema", partition.Error);

            var tag = GetPartitionAccessTag(partition);
            var actionText = Messages.Alerting_ClickForDetails;
            var uiText = string.Format(Messages.AD_DomainSchemaLoadFailed, partition.UniqueDisplayName ?? partition.DistinguishedName, partition.Error?.Message);
            // With no partition id the link falls back to the domains list instead of the
            // partition's own graph node.
            var actions = string.IsNullOrEmpty(partition.Id)
                ? this.alertActionsBuilder.BuildGraphReference(
                    GraphPath.Domains,
                    actionText,
                    false)
                : this.alertActionsBuilder.BuildGraphReference(
                    GraphPath.Build(GraphPath.Domains, partition.Id),
                    "cyverex.graph.managedPartition",
                    actionText,
                    false);

            return this.CreateAlertAsync(uiText, actions, tag);
        }

        /// <summary>
        /// Raises an alert when loading the schema for all AD domain fails.
        /// </summary>
        /// <param name="error">The error that happened when loading an AD partition.</param>
        public Task AlertSchemaLoadAsync(Exception error)
        {
            // A null partition gives the tag "AdSchemaLoad" with an empty suffix, so the overall
            // schema alert has one shared tag apart from per-forest ones.
            var tag = GetSchemaLoadTag(null);
            // error must not be null here, unlike the forest variant, which tolerates a null
            // error.
            var uiText = string.Format(Messages.AD_SchemaLoadFailed, error.Message);
            var actions = this.alertActionsBuilder.BuildGraphReference(
                GraphPath.Domains,
                Messages.Alerting_ClickForDetails,
                false);

            return this.CreateAlertAsync(uiText, actions, tag);
        }

        /// <summary>
        /// Deletes a partition access alert.
        /// </summary>
        /// <param name="partition">The AD partition being cleared.</param>
        public Task DismissPartitionAccessAlertAsync(AdDomain partition)
        {
            return this.systemAlertsService.DismissByMetaAsync(GetPartitionAccessTag(partition));
        }

        /// <summary>
        /// Deletes a schema load alert.
        /// </summary>
        /// <param name="partition">The AD partition that is being cleared.</param>
        public Task DismissSchemaLoadAlertAsync(AdDomain partition)
        {
            return this.systemAlertsService.DismissByMetaAsync(GetSchemaLoadTag(partition));
        }

        private string GetPartitionAccessTag(AdDomain partition)
        {
            // Lowercasing makes the tag case-insensitive on the distinguished name, so "DC=Corp"
            // and "dc=corp" match; a null partition is not allowed here.
            return string.Format(partitionAccessTag, partition.DistinguishedName?.ToLower() ?? string.Empty);
        }

        private string GetSchemaLoadTag(AdDomain partition)
        {
            // For example ForestName "Corp.Local" gives "AdSchemaLoadcorp.local".
            return string.Format(schemaLoadTag, partition?.ForestName?.ToLower() ?? string.Empty);
        }

        private Task CreateAlertAsync(string title, alertAction[] actions, string metadata)
        {
            // Alerts are raised as temporary errors, keyed by the tag passed as metadata so that a
            // repeat updates the existing alert instead of adding one.
            return this.systemAlertsService.CreateOrUpdateAsync(
                title,
                actions,
                severity.error,
                true,
                metadata);
        }
    }
}
