/*
 * Pairs a jobNotificationRule with a flag named for whether connectors should be assigned to it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public class NotificationRuleTemplate
    {
        public jobNotificationRule Rule { get; set; }
        public bool AssignConnectors { get; set; }
    }
}
