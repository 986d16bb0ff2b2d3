/*
 * Declares notification rule handling: a synchronous cache reset, creation of a rule subtype
 * linked to connectors with an optional link path, and update and create hooks that take the
 * request path and the affected properties.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface INotificationRuleService
    {
        void ResetCache();

        Task<T> CreateRuleAsync<T>(T rule, IEnumerable<softLink> connectors, string ruleLinkPath = null) where T : notificationRule, new();

        Task OnUpdateAsync(IRequestPath path, IEnumerable<string> affectedProps, GraphObject entity);

        Task OnCreateAsync(IRequestPath path, IEnumerable<string> affectedProps, GraphObject entity);
    }
}
