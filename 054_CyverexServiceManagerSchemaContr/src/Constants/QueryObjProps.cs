/*
 * Property key strings for query objects, each the camelCase form of its member name; being const,
 * they are compiled into callers.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class QueryObjProps
{
    public const string TargetType = "targetType";
    public const string AdvancedFilter = "advancedFilter";
    public const string Expression = "expression";
    public const string Version = "version";
    public const string TemplateId = "templateId";
    public const string Default = "default";
    public const string Properties = "properties";
    public const string OrderBy = "orderBy";
    public const string OrderDirection = "orderDirection";
    /// <summary>
    /// Distinct from Default: defaultTarget versus default.
    /// </summary>
    public const string DefaultTarget = "defaultTarget";
    public const string AnrFilter = "anrFilter";
    public const string CommonConditions = "commonConditions";
    public const string EffectiveFilter = "effectiveFilter";
}
