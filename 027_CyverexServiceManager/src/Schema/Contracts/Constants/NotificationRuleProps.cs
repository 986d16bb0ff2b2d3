/*
 * Holds property names on a notification rule covering severity, body, subject, channels, alert
 * creation and dismissal with related rules.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class NotificationRuleProps
    {
        public const string Severity = "severity";
        public const string Body = "body";
        public const string Subject = "subject";
        public const string Channels = "channels";
        public const string CreateAlert = "createAlert";
        public const string DismissAlertWithRelatedRules = "dismissAlertWithRelatedRules";
    }
}
