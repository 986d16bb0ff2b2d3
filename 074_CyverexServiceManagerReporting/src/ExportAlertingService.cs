/*
 * Manages system alerts that follow a report export through its lifecycle. When an export starts,
 * it posts an auto-hiding alert that links to the job instance's execution history. When it
 * completes, it first dismisses the owner's existing alerts for the report and then posts a
 * persistent alert with a download link to the report's $value. When the report is downloaded, it
 * dismisses the downloading user's alerts for that report. Alerts are located by a metadata value
 * equal to the report id. A report that cannot be loaded is logged and ignored.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using log4net;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class ExportAlertingService : IExportAlertingService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IAlertActionsBuilder alertActionsBuilder;
        private readonly ISystemAlertsService systemAlertsService;

        public ExportAlertingService(
            IAlertActionsBuilder alertActionsBuilder,
            ISystemAlertsService systemAlertsService,
            IRequestService requestService,
            ILog logger)
        {
            this.logger = logger;
            this.alertActionsBuilder = alertActionsBuilder;
            this.requestService = requestService;
            this.systemAlertsService = systemAlertsService;
        }

        /// <summary>
        /// The title uses only the file name part of report.path, for example "exports/q1.csv"
        /// gives "q1.csv".
        /// </summary>
        public async Task OnCreationAsync(
            string reportId,
            string jobInstanceId)
        {
            var report = await this.GetReportAsync(reportId);
            if (report is null)
            {
                this.logger.Warn($"Report {reportId} was not found");

                return;
            }

            await this.CreateAlertAsync(
                report,
                string.Format(
                    Messages.Export_StartedAlertTitle,
                    Path.GetFileName(report.path)),
                this.alertActionsBuilder.BuildGraphReference(
                    GraphPath.Build(
                        GraphPath.ExecutionHistory,
                        jobInstanceId),
                    Messages.Alerting_ClickForDetails,
                    false),
                true);
        }

        /// <summary>
        /// Dismissal runs before creation, so the owner's earlier alerts for this report are
        /// dismissed before the download alert is posted.
        /// </summary>
        public async Task OnCompletionAsync(
            string reportId)
        {
            var report = await this.GetReportAsync(reportId);
            if (report is null)
            {
                this.logger.Warn($"Report {reportId} was not found");

                return;
            }

            // If the report has no owner, ownerId is null and interpolates as an empty string in
            // the dismissal filter.
            var ownerId = report.Get<string?>(
                nameof(Schema.Contracts.Models.Reporting.report.ownerId));

            await this.SuppressAsync(reportId, ownerId);

            await this.CreateAlertAsync(
                report,
                string.Format(
                    Messages.Export_AlertCompletionTitle,
                    Path.GetFileName(report.path)),
                this.alertActionsBuilder.BuildMediaReference(
                    GraphPath.Build(
                        report.GetObjectPath(),
                        "$value"),
                    Messages.Export_AlertDownloadAction),
                false);
        }

        /// <summary>
        /// This uses the caller's id rather than the report owner's, so it dismisses only the
        /// alerts whose ownerId matches the downloader.
        /// </summary>
        public Task OnDownloadAsync(
            string reportId,
            string callerId)
        {
            return this.SuppressAsync(reportId, callerId);
        }

        /// <summary>
        /// Callers treat a null result as "report not found".
        /// </summary>
        private Task<report?> GetReportAsync(string reportId)
        {
            return this.requestService.TryGetAsync<report>(
                GraphPath.Build(
                    GraphPath.Reports,
                    reportId));
        }

        /// <summary>
        /// Every exception is caught and logged here, so a failure to create an alert never fails
        /// the export step that triggered it.
        /// </summary>
        private async Task CreateAlertAsync(
            report report,
            string subject,
            alertAction[] actions,
            bool autoHide)
        {
            try
            {
                var reportId = report.GetId();

                // For report id "r1" with autoHide true, the filter reads "metadata eq 'r1' and
                // autoHide eq true". ToLower is needed because bool.ToString returns "True".
                var filters = new[]
                {
                    new FilterOption(
                        $"{nameof(alert.metadata)} eq '{reportId}' " +
                        $"and {nameof(alert.autoHide)} eq " +
                        $"{autoHide.ToString().ToLower()}")
                };

                var existing = await this.requestService.SearchFirstAsync(
                    GraphPath.Alerts,
                    null,
                    filters);

                // An alert with the same report id and autoHide value blocks creation, so repeated
                // notifications for the same stage do not post duplicates.
                if (existing is not null)
                {
                    this.logger.Warn(
                        $"Export alert already exists: {existing}");

                    return;
                }

                var alertResponse = await this.systemAlertsService.CreateAsync(
                    subject,
                    actions,
                    severity.informational,
                    true,
                    reportId,
                    null,
                    autoHide,
                    ownerId: report.Get<string?>(nameof(Schema.Contracts.Models.Reporting.report.ownerId)));

                // A null response is logged but not retried.
                if (alertResponse is null)
                {
                    this.logger.Warn("Failed to create an export alert");
                }
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to create an export alert", e);
            }
        }

        private async Task SuppressAsync(
            string reportId,
            string ownerId)
        {
            // For report "r1" and owner "u1", the filter reads "metadata eq 'r1' and ownerId eq
            // 'u1'".
            var filters = new[]
            {
                new FilterOption(
                    $"{nameof(alert.metadata)} eq '{reportId}' " +
                    $"and {nameof(alert.ownerId)} eq '{ownerId}'")
            };

            // Only objectPath is requested, because the path is all the update below needs to
            // address each alert.
            var alerts = await this.requestService.SearchAllAsync(
                GraphPath.Alerts,
                new[]
                {
                    "objectPath"
                },
                filters);

            if (alerts.Any())
            {
                foreach (var existingAlert in alerts)
                {
                    try
                    {
                        // The update object sets only status, which marks the alert as dismissed.
                        var updated = new alert
                        {
                            status = alertStatus.dismissed
                        };

                        await this.requestService.UpdateAsync(
                            existingAlert.GetObjectPath(),
                            updated,
                            true);
                    }
                    catch (Exception)
                    {
                        // A failed dismissal is logged without the exception, and the remaining
                        // alerts are still processed.
                        this.logger.Warn($"Failed to dismiss alert {existingAlert}");
                    }
                }
            }
        }
    }
}
