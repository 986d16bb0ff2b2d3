/*
 * Declares the central alerting service, which the host starts and stops because it extends
 * IHostedService. It reacts to entity updates and creations, creates risk and change alerts under
 * a rule with suppression keys, checks suppression, dismisses alerts that share a correlation id,
 * and links alerts or propagates their severity to matched items.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IAlertingService : IHostedService
    {
        Task OnUpdateAsync(IRequestPath path, IEnumerable<string> affectedProps, GraphObject entity);

        Task OnCreateAsync(GraphObject entity, IEdmEntityType entityType);

        Task<RiskAlertResult> CreateRiskAlertAsync(
            severity severity,
            string subject,
            string message,
            string action,
            alertRule rule,
            ISuppressionKeysContainer suppression,
            string correlationPattern,
            GraphObject targetObject,
            GraphObject triggerObject,
            IVariables variables,
            IEnumerable<evidenceDescriptor> evidence);

        Task<changeAlert> CreateChangeAlertAsync(
            severity severity,
            string subject,
            string message,
            string action,
            alertRule rule,
            ISuppressionKeysContainer suppression,
            string correlationPattern,
            IVariables variables);

        /// <summary>
        /// excludedAlertIds is a params array, so callers may pass no ids, one id or several ids to
        /// leave out of the dismissal.
        /// </summary>
        Task DismissRelatedAlertsAsync(string correlationId, params string[] excludedAlertIds);

        Task PropagateSeverityAsync(GraphObject matchedItem, GraphObject alert);

        Task LinkAlertAsync(GraphObject matchedItem, GraphObject alert);

        /// <summary>
        /// The three boolean flags correspond by name to PropagateSeverityAsync,
        /// DismissRelatedAlertsAsync and LinkAlertAsync, declared above.
        /// </summary>
        Task ProcessNewAlertAsync(alert alert, executionRecord executionRecord, GraphObject targetObject, bool propagateSeverity, bool dismissRelatedAlerts, bool linkAlertToTarget);

        Task<SuppressionCheckResult> CheckSuppressionAsync(ISuppressionKeysContainer suppressionTemplate, string ruleId, IVariables variables, GraphObject targetObject);

        Task TestAsync(string ruleId, alertRuleType execMode, GraphObject record);
    }
}
