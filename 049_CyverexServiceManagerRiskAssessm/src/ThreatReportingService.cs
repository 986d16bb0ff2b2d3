/*
 * Keeps a built-in system job that exports new risk assessment alerts as an HTML report with Teams
 * and mail actions, and starts that job on demand. At initialization the template is built from
 * three action configs and created or updated through the job service. RunJobAsync later finds the
 * job again by the same fixed template id, so it relies on initialization having succeeded.
 * Connector lookups go through the request service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

namespace Cyverex.ServiceManager.RiskAssessment
{
    public partial class ThreatReportingService : IThreatReportingService, IInitializationTask
    {
        /// <summary>
        /// Shared by the template written in InitializeAsync and the lookup in RunJobAsync; a job
        /// stored under any other template id is not found by RunJobAsync.
        /// </summary>
        private const string ThreatReportingTemplateId = "051FC02D-517C-409A-8C5B-CF623F370BE6";

        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IJobServices jobsService;

        public ThreatReportingService(IRequestService requestService, IJobServices jobsService, ILog log)
        {
            this.logger = log;
            this.requestService = requestService;
            this.jobsService = jobsService;
        }

        public async Task InitializeAsync()
        {
            try
            {
                // The template is built before this call, so a failed Teams connector search skips
                // job creation entirely and is only logged, while a failed mail lookup just leaves
                // mail without a connector.
                await this.jobsService.CreateOrUpdateSystemJobAsync(await this.AllocateJobTemplateAsync(), UpdateBehaviour.Always, false, false);
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to create default stats job:", ex);
            }
        }

        /// <summary>
        /// Sets the HTML export action's createAlert to true and its initiatorId to the caller's
        /// value, then starts the job with those parameters.
        /// </summary>
        public async Task RunJobAsync(string initiatorId)
        {
            var job = await this.jobsService.GetJobByTemplateIdAsync<job>(ThreatReportingTemplateId);

            // No job carries the template id, for example after InitializeAsync logged a failure;
            // the caller gets NotFoundException.
            if (job is null)
            {
                throw new NotFoundException();
            }

            // These values go with this start request only; the stored template is not modified
            // here.
            var ruleParameters = new ruleParameters();
            ruleParameters.SetFullActionValue<htmlExportActionConfig>(a => a.createAlert, true);
            ruleParameters.SetFullActionValue<htmlExportActionConfig>(a => a.initiatorId, initiatorId);

            try
            {
                await this.jobsService.StartSystemJobAsync(job.id, null, false, ruleParameters);
            }
            catch (JobAlreadyRunningException)
            {
                throw;
            }  
        }

        /// <summary>
        /// The connector lookups run one after the other, and the array puts the actions in the
        /// order HTML, Teams, mail; schedule is null, so the job has no schedule.
        /// </summary>
        private async Task<threatsReportingJob> AllocateJobTemplateAsync()
        {
            var htmlAction = this.AllocateHtmlAction();
            var teamsAction = await this.AllocateTeamsActionConfigAsync();
            var mailAction = await this.AllocateMailActionConfigAsync();

            return new threatsReportingJob
            {
                name = Messages.RiskAssessment_ReportingJobName,
                description = Messages.RiskAssessment_ReportingJobDescription,
                templateId = ThreatReportingTemplateId,
                builtIn = true,
                version = 6,

                actions = new actionConfig[] { htmlAction, teamsAction, mailAction },
                schedule = null
            };
        }

        /// <summary>
        /// Lists alerts from the alerts path whose status is new, grouped by originating rule, with
        /// rule details as group headers and evidence as row details.
        /// </summary>
        private actionConfig AllocateHtmlAction()
        {
            var properties = new string[] { nameof(riskAlert.severity), nameof(riskAlert.targetObject), "targetObjectLocations", nameof(riskAlert.createdDateTime), nameof(riskAlert.status) };
            var groupHeaderProps = new string[] { nameof(riskAssessmentAlertRule.name), nameof(riskAssessmentAlertRule.severity), nameof(riskAssessmentAlertRule.threatDescription), nameof(riskAssessmentAlertRule.remediation), nameof(riskAssessmentAlertRule.exclusions), nameof(riskAssessmentAlertRule.openAlertCount) };
            var detailsProps = new string[] { nameof(riskAlert.evidence) };
            // Paths reach into the originating rule, so rows sort by rule severity descending,
            // then rule name, then targetObjectName.
            var orderProps = new string[] { "originatingAlertingRule/severity DESC", "originatingAlertingRule/name", "targetObjectName" };
            var groupProp = nameof(riskAlert.originatingAlertingRule);
            return new htmlExportActionConfig
            {
                name = Messages.Jobs_ExportHtmlActionName,
                critical = true,
                mandatory = true,
                fileName = Messages.RiskAssessment_ReportingHtmlFileName,
                reportName = Messages.RiskAssessment_SummaryReportName,
                orderBy = orderProps,
                orderDirection = orderByDirection.ascending,
                groupBy = groupProp,
                groupHeaderProperties = groupHeaderProps,
                detailsProperties = detailsProps,
                properties = properties,
                sourcePath = GraphPath.RiskAssessmentAlerts,
                summaryEntries = new[]
                {
                    new htmlExportSummaryEntry
                    {
                        // With nameof giving "severity", the options read
                        // $apply=filter(openAlertCount gt 0)/groupby((severity),aggregate($count
                        // as numberOfThreats))&$orderBy=severity DESC, giving one count row per
                        // severity over rules with open alerts; the second entry lists those same
                        // rules by name and open alert count.
                        name = "Threats by severity",
                        queryPath = GraphPath.RiskAssessmentRules,
                        queryOptions = $"$apply=filter(openAlertCount gt 0)/groupby(({nameof(riskAssessmentAlertRule.severity)}),aggregate($count as numberOfThreats))&$orderBy={nameof(riskAssessmentAlertRule.severity)} DESC",
                        properties = new [] { nameof(riskAssessmentAlertRule.severity), "numberOfThreats" }
                    },
                    new htmlExportSummaryEntry
                    {
                        name = "Threats and alerts summary",
                        queryPath = GraphPath.RiskAssessmentRules,
                        queryOptions = $"$filter={nameof(riskAssessmentAlertRule.openAlertCount)} gt 0&$orderBy={nameof(riskAssessmentAlertRule.severity)} DESC",
                        properties = new[] { nameof(riskAssessmentAlertRule.name), nameof(riskAssessmentAlertRule.openAlertCount) },
                        generateLinks = true,
                        showSeverityIcon = true
                    }
                },
                filter = $"{nameof(riskAlert.status)} eq '{alertStatus.@new}'"
            };
        }

        /// <summary>
        /// A failed search is not caught here, so it aborts the whole template in InitializeAsync;
        /// when no connector exists, null is passed on.
        /// </summary>
        private async Task<actionConfig> AllocateTeamsActionConfigAsync()
        {
            // Teams starts disabled like mail; the first Teams connector, if any, is linked.
            var connectors = await requestService.SearchAllAsync<teamsConnector>(GraphPath.AlertConnectors, new[] { "*" }, new[] { new FilterOption("objectType eq 'cyverex.graph.teamsConnector'") });
            return Reporting.ReportingService.AllocateTeamsActionConfig(connectors.FirstOrDefault());
        }

        private async Task<actionConfig> AllocateMailActionConfigAsync()
        {
            // Mail starts disabled, with neither dataProducer nor dataReceiver set, and sends the
            // report as an attached copy.
            var actionConfig = new sendMailActionConfig
            {
                name = Messages.Jobs_MailNotificationActionName,
                dataProducer = false,
                dataReceiver = false,
                disabled = true,
                subject = Messages.Reporting_DefaultSubject,
                body = Messages.Reporting_DefaultMailBody,
                attachmentOption = attachmentMethod.attachCopy,
                version = 0
            };

            try
            {
                // The connector is linked only when the action returns a GraphObject; null or any
                // other result leaves it unset.
                if (await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.AlertConnectors, "cyverex.graph.getDefaultMailconnector")) is GraphObject connector)
                {
                    actionConfig.connector = connector.ToSoftLink();
                }
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so the template still gets a mail action
                // without a connector.
                this.logger.Error("Failed to retrieve default mail connector", e);
            }

            return actionConfig;
        }
    }
}
