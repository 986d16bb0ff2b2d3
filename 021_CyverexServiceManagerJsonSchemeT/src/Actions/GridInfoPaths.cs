/*
 * Holds the dotted binding paths that the action transformers use to read grid state. Each path
 * joins the camel-cased GridInfo segment to a camel-cased BriefGridInfo member name. A fixed
 * savedQuery.id path is also provided.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Strings;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Actions;

internal static class GridInfoPaths
{
    private static readonly string gridInfo = StringUtils.ToCamelCase("GridInfo");
    private static readonly string filter =  StringUtils.ToCamelCase(nameof(BriefGridInfo.Filter));
    private static readonly string orderBy =  StringUtils.ToCamelCase(nameof(BriefGridInfo.OrderBy));
    private static readonly string orderDirection =  StringUtils.ToCamelCase(nameof(BriefGridInfo.OrderDirection));
    private static readonly string? properties =  StringUtils.ToCamelCase("Properties");

    /// <summary>
    /// Static initializers run in text order, so the private segment fields must stay above these
    /// public paths.
    /// </summary>
    public static readonly string Filter = $"{gridInfo}.{filter}";
    public static readonly string OrderBy = $"{gridInfo}.{orderBy}";
    public static readonly string OrderDirection = $"{gridInfo}.{orderDirection}";
    public static readonly string Properties = $"{gridInfo}.{properties}";
    public static readonly string SavedQueryId = "savedQuery.id";
}
