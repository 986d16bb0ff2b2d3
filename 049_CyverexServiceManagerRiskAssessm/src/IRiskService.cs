/*
 * Declares risk operations on alerts and rules: per-alert actions keyed by alert id with an
 * optional ThreatCheckResult that defaults to null, a state check that returns one, and bulk
 * operations keyed by rule id or by a list of alert ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.RiskAssessment
{
    public interface IRiskService
    {
        Task ResolveAlertAsync(string alertId, ThreatCheckResult checkResult = null);

        Task DimissAlertAsync(string alertId, ThreatCheckResult checkResult = null);

        Task ExcludeTargetAsync(string alertId, ThreatCheckResult checkResult = null);

        Task ExecuteActionAsync(string alertId, string action, ThreatCheckResult checkResult = null);

        Task<ThreatCheckResult> CheckAlertStateAsync(string alertId);

        Task ResolveAlertsAsync(string ruleId);

        Task ResolveAlertsAsync(IEnumerable<string> alertIds);

        Task DismissAlertsAsync(string ruleId);

        Task DisableRuleAsync(string ruleId);
    }
}
