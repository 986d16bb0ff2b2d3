/*
 * A one-time data upgrade for stored reporting jobs and alert rules. It runs only when the stored
 * contract version is below 122. For each record, it finds the first send-mail action whose
 * connector link has linkType "cyverex.graph.mailConnector" and sets that connector to null. It
 * then writes back only the "actions" property, skipping verification and hooks. A failure on one
 * record is logged and the loop moves on to the next.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting
{
    internal sealed class AlertingContractUpgrader : IContractUpgrader
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public AlertingContractUpgrader(IRequestService requestService, ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
        }

        /// <summary>
        /// Only currentVersion decides whether anything runs.
        /// </summary>
        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // Versions 122 and above skip the mail connector upgrade.
            if(currentVersion < 122)
            {
                await UpgradeMailConnectorsAsync(); 
            }
        }

        private async Task UpgradeMailConnectorsAsync()
        {
            // Takes only the first sendMailActionConfig, so any further send-mail actions in the
            // same job are not examined.
            static sendMailActionConfig? GetConnectorWithId(IEnumerable<GraphObject> actions)
            {
                return actions.OfType<sendMailActionConfig>()
                              .FirstOrDefault();
            }

            // Selects only reporting jobs, through an objectType filter on the jobs path.
            foreach(var job in await requestService.SearchAllAsync(GraphPath.Jobs, null, new QueryOption[] { new FilterOption("objectType eq 'cyverex.graph.reportingJob'") }))
            {
                // The null-forgiving operator assumes every job has an "actions" collection.
                var actionsColl = job.GetAsGraphCollection("actions")!;
                var connectorRef = GetConnectorWithId(actionsColl);

                //Hard reference? Remove and re-save
                if(connectorRef?.connector != null && connectorRef.connector.linkType == "cyverex.graph.mailConnector")
                {
                    try
                    {
                        logger.Warn($"Upgrading '{job.GetName()}' mail connector");
                        // The cleared reference comes from actionsColl, which is the collection
                        // written back below.
                        connectorRef.connector = null;

                        // A fresh GraphObject that carries only "actions", so the update touches
                        // no other field of the job.
                        var newJob = new GraphObject();
                        newJob.Set("actions", actionsColl.ToArray());
                        await requestService.UpdateAsync(job.GetObjectPath()!, newJob, true, ExecutionFlow.SkipVerifyAndHook);
                    }
                    catch(Exception ex)
                    {
                        // The error is logged as a warning and the loop continues with the next
                        // job.
                        logger.Warn($"Failed to upgrade reporting job '{job.GetName()}'.", ex);
                    }
                }
            }

            // Same as GetConnectorWithId, but for the alert-rule action type
            // sendMailAlertActionConfig.
            static sendMailAlertActionConfig? GetAlertConnectorWithId(IEnumerable<GraphObject> actions)
            {
                return actions.OfType<sendMailAlertActionConfig>()
                              .FirstOrDefault();
            }

            // The same clear-and-resave pass, applied to every alert rule with no filter.
            foreach (var job in await requestService.SearchAllAsync(GraphPath.AlertRules))
            {
                var actionsColl = job.GetAsGraphCollection("actions")!;
                var connectorRef = GetAlertConnectorWithId(actionsColl);

                //Hard reference? Remove and re-save
                if (connectorRef?.connector != null && connectorRef.connector.linkType == "cyverex.graph.mailConnector")
                {
                    try
                    {
                        logger.Warn($"Upgrading '{job.GetName()}' mail connector");
                        connectorRef.connector = null;

                        var newJob = new GraphObject();
                        newJob.Set("actions", actionsColl.ToArray());
                        await requestService.UpdateAsync(job.GetObjectPath()!, newJob, true, ExecutionFlow.SkipVerifyAndHook);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to upgrade alerting rule '{job.GetName()}'.", ex);
                    }
                }
            }
        }
    }
}
