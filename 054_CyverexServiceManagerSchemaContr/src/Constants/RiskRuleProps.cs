/*
 * Camel-case key strings for risk rules, one per member name.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class RiskRuleProps
{
    public const string ThreatDescription = "threatDescription";
    public const string ThreatId = "threatId";
    public const string Remediation = "remediation";
    public const string Evidence = "evidence";
    public const string Subject = "subject";
    /// <summary>
    /// Same string as AlertProps.Severity.
    /// </summary>
    public const string Severity = "severity";
    public const string Exclusions = "exclusions";
    public const string ScriptActions = "scriptActions";
    public const string ThreatAlerts = "threatAlerts";
    /// <summary>
    /// Same string as AlertRuleProps.OpenAlertCount.
    /// </summary>
    public const string OpenAlertCount = "openAlertCount";
}
