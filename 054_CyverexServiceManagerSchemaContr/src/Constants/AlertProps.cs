/*
 * String constants naming alert properties, each the camelCase form of its member name. Because
 * they are const, callers compile the strings in, so a changed value needs those callers rebuilt.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class AlertProps
{
    public const string CorrelationId = "correlationId";
    public const string SuppressionKey = "suppressionKey";
    public const string SuppressionResolvedKey = "suppressionResolvedKey";
    /// <summary>
    /// Same string as ReportProps.OwnerId.
    /// </summary>
    public const string OwnerId = "ownerId";
    public const string Status = "status";
    public const string Action = "action";
    public const string AutoHide = "autoHide";
    public const string Dismissable = "dismissable";
    public const string Metadata = "metadata";
    public const string RuleId = "ruleId";
    public const string Severity = "severity";
    public const string OriginatingAlertingRule = "originatingAlertingRule";
}
