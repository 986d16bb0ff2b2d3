/*
 * Camel-case key strings for risk alerts, one per member name; Evidence and ThreatDescription are
 * the same strings as in RiskRuleProps.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class RiskAlertProps
{
    public const string Evidence = "evidence";
    public const string TargetObject = "targetObject";
    public const string TargetObjectName = "targetObjectName";
    public const string TargetObjectType = "targetObjectType";
    public const string TargetObjectLocations = "targetObjectLocations";
    public const string ThreatDescription = "threatDescription";
    public const string HistoryRecord = "historyRecord";
}
