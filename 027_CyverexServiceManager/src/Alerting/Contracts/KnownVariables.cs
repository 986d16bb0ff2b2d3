/*
 * Holds string names for variables such as trigger item, target items, alert and rollback actions.
 */
namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public static class KnownVariables
    {
        /// <summary>
        /// The constant values equal their names, so lookups by these keys are case-sensitive
        /// strings.
        /// </summary>
        public const string TriggerItem = "TriggerItem";
        public const string TargetItem = "TargetItem";
        public const string TargetItems = "TargetItems";
        public const string Alert = "Alert";
        public const string RollbackAction = "RollbackAction";
        public const string RaiseAlertAction = "RaiseAlertAction";
        public const string NotificationRule = "NotificationRule";
    }
}
