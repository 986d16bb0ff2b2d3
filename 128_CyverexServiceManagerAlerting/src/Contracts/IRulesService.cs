/*
 * Declares the alert rule operations: reading effective rules, narrowing a rule with an extra
 * filter string, creating a rule from a saved query at a request path, deleting one with optional
 * alerts and query, and resetting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IRulesService
    {
        Task<IEnumerable<EffectiveRule>> GetRulesAsync();

        Task<EffectiveRule> GetRuleAsync(string id);

        EffectiveRule ApplyExtraFilter(EffectiveRule rule, string additionFilter);

        Task<alertRule> CreateRuleAsync(IRequestPath path, savedQuery query);

        Task DeleteRuleAsync(IRequestPath path, bool deleteAlerts, bool deleteQuery);

        Task ResetAsync();
    }
}
