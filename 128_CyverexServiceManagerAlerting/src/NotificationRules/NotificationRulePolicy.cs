using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting.NotificationRules
{
    /// <summary>
    /// Hands every created and updated entity to the notification rules, and drops the cached rules
    /// whenever a notification rule itself is created, changed or deleted.
    /// </summary>
    internal sealed class NotificationRulePolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType notificationRuleType;
        private readonly INotificationRuleService notificationRuleService;

        public NotificationRulePolicy(
            ILog logger,
            ISchema schema,
            INotificationRuleService notificationRuleService)
            : base(
                logger,
                PolicyType.Default,
                BuiltinPolicyId.NotificationRule)
        {
            notificationRuleType = schema.GetEntityType("cyverex.graph.notificationRule");
            this.notificationRuleService = notificationRuleService;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            ResetIfRule(request);

            var entity = request.CreatedEntity;
            await notificationRuleService.OnCreateAsync(request.Path, entity?.GetPropertyNames(), entity);
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            ResetIfRule(request);

            if (request is UpdateEntityRequest update)
            {
                await notificationRuleService.OnUpdateAsync(request.Path, update.OriginalItem.GetPropertyNames(), update.UpdatedEntity);
            }
        }

        public override Task PostDeleteAsync(DeleteRequest request)
        {
            ResetIfRule(request);

            return Task.CompletedTask;
        }

        private void ResetIfRule(Request request)
        {
            if (notificationRuleType != null && request.EntityType?.IsOrInheritsFrom(notificationRuleType) == true)
            {
                notificationRuleService.ResetCache();
            }
        }
    }
}
