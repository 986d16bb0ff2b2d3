/*
 * Raises and dismisses system alerts about the storage database, giving each alert a constant tag
 * so that later calls can update or dismiss the same alert through the system alerts service. The
 * maintenance and migration alerts link to the job's execution record or to the restart action.
 * The size alert reads the current and maximum database size and formats both into its message. On
 * initialization it clears leftover maintenance and migration alerts, then checks the latest
 * recent init job and the database server version, raising or dismissing the matching alert for
 * each.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Resources;
using log4net;
using Messages = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.Storage.Maintenance
{
    /// <summary>
    /// The notifications for maintenance mode.
    /// </summary>
    public class StorageAlerts: IStorageAlerts, IInitializationTask
    {
        /// <summary>
        /// Each tag is passed as the meta value to both CreateOrUpdateAsync and DismissByMetaAsync,
        /// so the same tag text must be used by the call that raises an alert and the call that
        /// clears it.
        /// </summary>
        private const string maintenanceTag = "MaintenanceRunning";
        private const string migrationTag = "MigrationCompleted";
        private const string sizeThresholdTag = "StorageThresholdReached";
        private const string initFailureTag = "StorageInitFailed";
        private const string versionCheckTag = "StorageCersionCheck";
        private readonly ILog log;
        private readonly IAlertActionsBuilder alertActionsBuilder;
        private readonly ISystemAlertsService systemAlertsService;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly IRequestService requestService;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageAlerts"/> class.
        /// </summary>
        /// <param name="systemAlertsService">The system alerts service to use.</param>
        /// <param name="databaseMetadata">The database metadata.</param>
        /// <param name="alertActionsBuilder">The alert actions builder to use.</param>
        /// <param name="log">The logger to use.</param>
        /// <param name="requestService">The request service.</param>
        public StorageAlerts(
            ISystemAlertsService systemAlertsService,
            IRequestService requestService,
            IDatabaseMetadata databaseMetadata,
            IAlertActionsBuilder alertActionsBuilder,
            ILog log)
        {
            this.log = log;
            this.alertActionsBuilder = alertActionsBuilder;
            this.databaseMetadata = databaseMetadata;
            this.requestService = requestService;
            this.systemAlertsService = systemAlertsService;
        }

        /// <summary>
        /// Creates a maintenance mode alert.
        /// </summary>
        /// <param name="jobInstanceId">The id of the running job instance.</param>
        public Task CreateMaintenanceAlertAsync(string jobInstanceId)
        {
            log.Info("Creating maintenance alert.");

            // Links the alert to the execution history entry of the given job instance, so the
            // alert points at the running maintenance job.
            return this.systemAlertsService.CreateOrUpdateAsync(
                Messages.Storage_MaintenanceRunningAlert,
                this.alertActionsBuilder.BuildGraphReference(GraphPath.Build(GraphPath.ExecutionHistory, jobInstanceId), "cyverex.graph.jobRecord", Messages.Storage_MaintenanceJob),
                ServiceManager.Schema.Contracts.severity.informational,
                true,
                maintenanceTag,
                Messages.Storage_MaintenanceRunningAlertDescription);
        }

        /// <summary>
        /// Creates a migration alert.
        /// </summary>
        public Task CreateMigrationAlertAsync()
        {
            this.log.Info("Creating migration alert.");

            // The restart action path hangs off the service settings path; the alert offers it as
            // a labelled action rather than a graph reference.
            var restartUrl = GraphPath.Build(GraphPath.ServiceSettings, "cyverex.graph.restartService");

            return this.systemAlertsService.CreateOrUpdateAsync(
                Messages.Storage_MigrationCompletedAlert,
                this.alertActionsBuilder.BuildActionReference(restartUrl, Messages.Storage_AlertRestartServiceLabel),
                ServiceManager.Schema.Contracts.severity.informational,
                true,
                migrationTag);
        }

        /// <summary>
        /// Suppresses the maintenance alert.
        /// </summary>
        public Task SuppressMaintenanceAlertAsync()
        {
            // Clears the alert raised by CreateMaintenanceAlertAsync, because both use
            // maintenanceTag.
            return this.systemAlertsService.DismissByMetaAsync(maintenanceTag);
        }

        /// <summary>
        /// Creates the database size threshold alert.
        /// </summary>
        public async Task CreateSizeThresholdAlertAsync()
        {
            // Both sizes are fetched before anything is logged or built; the log line prints the
            // whole DatabaseSize value, while the message below uses only its RowsUsed part.
            DatabaseSize currentSize = await this.databaseMetadata.GetDatabaseSizeAsync();
            long maxSize = await this.databaseMetadata.GetMaxDatabaseSizeAsync();

            this.log.Warn($"Creating DB space alert. Current: {currentSize} Max: {maxSize}");

            var actions = this.alertActionsBuilder.BuildGraphReference(GraphPath.StorageSettings, "cyverex.graph.storageSettings", Messages.Storage_ConfigureLink);

            var currentSizeFormatted = currentSize.RowsUsed.FormatSize();
            var maxSizeFormatted = maxSize.FormatSize();

            // The resource string receives the formatted used size as its first argument and the
            // formatted maximum as its second.
            var message = string.Format(Messages.Storage_SizeThresholdAlert, currentSizeFormatted, maxSizeFormatted);
            
            // Unlike the maintenance and migration alerts, this call passes a null description and
            // the extra false and true flags, the same as the init and version alerts below.
            await this.systemAlertsService.CreateOrUpdateAsync(message, actions, ServiceManager.Schema.Contracts.severity.informational, true, sizeThresholdTag, null, false, true);
        }

        /// <summary>
        /// Suppresses the size threshold alert.
        /// </summary>
        public Task SuppressSizeThresholdAlertAsync()
        {
            // Clears the alert raised by CreateSizeThresholdAlertAsync, because both use
            // sizeThresholdTag.
            return this.systemAlertsService.DismissByMetaAsync(sizeThresholdTag);
        }

        /// <summary>
        /// The code to run on service initialization.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Leftover maintenance and migration alerts are cleared before the checks run. These
            // two calls sit outside any try block, so an exception here ends InitializeAsync
            // before either check runs.
            await this.systemAlertsService.DismissByMetaAsync(maintenanceTag);
            await this.systemAlertsService.DismissByMetaAsync(migrationTag);
            await this.CheckInitJobsAsync();
            await this.CheckServerVersionAsync();
        }

        private async Task CheckInitJobsAsync()
        {
            try
            {
                var sorting = new OrderOption("createdDateTime", false);
                // Only jobs created in the last 24 hours match. The cutoff is written in
                // round-trip ("O") format, so an older failed init job produces no alert, and the
                // init-failure alert is dismissed instead.
                var filter = new FilterOption("createdDateTime ge " + (DateTime.UtcNow - TimeSpan.FromDays(1)).ToString("O"));

                // When no init job matches, job is null and control falls to the dismissal branch.
                var job = await this.requestService.SearchFirstAsync<storageInitializationJob>(
                    GraphPath.Build(GraphPath.StorageSettings, "cyverex.graph.storageSettings", "initJobs"),
                    null,
                    new QueryOption[] { sorting, filter });

                // Only failure or skipped results raise the alert; any other result, or no recent
                // job, clears it.
                if (job != null && (job.result == ServiceManager.Schema.Contracts.Models.Jobs.executionResult.failure || job.result == ServiceManager.Schema.Contracts.Models.Jobs.executionResult.skipped))
                {
                    var actions = this.alertActionsBuilder.BuildGraphReference(GraphPath.StorageSettings, "cyverex.graph.storageSettings", Messages.Storage_InitLog);
                    // The alert's severity comes from the job result through ToSeverity, so
                    // failure and skipped need not share a severity.
                    var severity = job.result.ToSeverity();

                    await this.systemAlertsService.CreateOrUpdateAsync(Messages.Storage_InitFailed, actions, severity, true, initFailureTag, null, false, true);
                }
                else
                {
                    await this.systemAlertsService.DismissByMetaAsync(initFailureTag);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so InitializeAsync still goes on to the
                // server version check.
                this.log.Error("Failed to check db init jobs", ex);
            }
        }

        private async Task CheckServerVersionAsync()
        {
            try
            {
                // ServerInfo is read synchronously, while the tier is always fetched, even when
                // the first branch below is taken.
                DatabaseServerInfo serverInfo = this.databaseMetadata.ServerInfo;
                var tier = await this.databaseMetadata.GetAzureTierAsync();

                // The first branch applies only to a non-Azure server whose known major version is
                // below the SQL2017 constant. An Azure server, or one with no server info or
                // version, falls through to the tier check.
                if (serverInfo != null && !serverInfo.IsAzure && serverInfo.Version != null && serverInfo.Version.Major < Contracts.Models.SQLVersion.SQL2017)
                {
                    var actions = this.alertActionsBuilder.BuildGraphReference(GraphPath.StorageSettings, "cyverex.graph.storageSettings", Messages.Storage_SettingsShortName);

                    await this.systemAlertsService.CreateOrUpdateAsync(Errors.Storage_StartupVersionCheckFailed.SafeFormat(serverInfo.ShortVersionText), actions, ServiceManager.Schema.Contracts.severity.warning, true, versionCheckTag, null, false, true);
                }
                else if (tier != null && !tier.isSupported)
                {
                    // An unsupported Azure tier gets its own message, which carries no version
                    // text. Both warnings share versionCheckTag, so at most one of them shows, and
                    // a later start with a supported server dismisses it.
                    var actions = this.alertActionsBuilder.BuildGraphReference(GraphPath.StorageSettings, "cyverex.graph.storageSettings", Messages.Storage_SettingsShortName);

                    await this.systemAlertsService.CreateOrUpdateAsync(Errors.Storage_StartupAzureVersionCheckFailed, actions, ServiceManager.Schema.Contracts.severity.warning, true, versionCheckTag, null, false, true);
                }
                else
                {
                    await this.systemAlertsService.DismissByMetaAsync(versionCheckTag);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so a failed version check doesn't fail
                // initialization.
                this.log.Error("Failed to check SQL server version", ex);
            }
        }
    }
}
