/*
 * Before a request runs, checks whether it calls generateThreatsReport on the risk assessment
 * alert rule type. If it does, the policy runs the threat report job for the request's account and
 * then records itself as the handler for that request.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.RiskAssessment
{
    internal sealed class RiskReportPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType riskRuleType;
        private readonly IThreatReportingService threatReporting;

        public RiskReportPolicy(ILog logger, IThreatReportingService threatReporting, ISchema schema)
            : base(logger, PolicyType.PreExecute, BuiltinPolicyId.RiskAlert)
        {
            // The rule entity type is resolved once, at construction. PreExecuteAsync matches
            // every incoming request against it.
            this.riskRuleType = schema.GetEntityType("cyverex.graph.riskAssessmentAlertRule");
            this.threatReporting = threatReporting;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (request.IsMatch("generateThreatsReport", riskRuleType))
            {
                if (logger.IsInfoEnabled)
                    logger.Info("Starting the risk report job");

                // A request with no context passes a null account id.
                await threatReporting.RunJobAsync(request.Context?.AccountId);
                // This runs only after the job completes, so a job that throws leaves no handler
                // recorded.
                request.SetHandlerId(Id);
            }
        }
    }
}
