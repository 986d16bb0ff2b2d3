/*
 * String constants for alert rule properties, each the camelCase form of its member name.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class AlertRuleProps
{
    /// <summary>
    /// Same value as FileMediaObjectProps.Path.
    /// </summary>
    public const string Path = "path";
    public const string RuleType = "ruleType";
    public const string RuntimeFiltering = "runtimeFiltering";
    public const string GeneratedAlerts = "generatedAlerts";
    public const string SavedQuery = "savedQuery";
    public const string DataSourceScript = "dataSourceScript";
    /// <summary>
    /// Same value as RiskRuleProps.OpenAlertCount.
    /// </summary>
    public const string OpenAlertCount = "openAlertCount";
}
