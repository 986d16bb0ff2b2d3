/*
 * Declares the service that lists, fetches, creates from a saved query, deletes and resets alert
 * rules, exposing them as EffectiveAlertRule.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IAlertRulesService
    {
        Task<IEnumerable<EffectiveAlertRule>> GetRulesAsync();

        Task<EffectiveAlertRule> GetRuleAsync(string id);

        Task<alertRule> CreateRuleAsync(IRequestPath path, savedQuery query);

        /// <summary>
        /// The rule is identified by a request path, and two flags cover its alerts and its query.
        /// </summary>
        Task DeleteRuleAsync(IRequestPath path, bool deleteAlerts, bool deleteQuery);

        Task ResetAsync();
    }
}
