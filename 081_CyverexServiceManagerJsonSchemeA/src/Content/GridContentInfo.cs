using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

#pragma warning disable IDE0130
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content;
#pragma warning restore IDE0130

/// <summary>
///     Main view grid info
/// </summary>
/// <param name="TargetType">Columns with edm types</param>
/// <param name="IsSearchSupported">Full text search support true/false</param>
/// <param name="IsDeleteSupported">Mass delete support true/false</param>
/// <param name="DetailsListInfo">Details list view info</param>
/// <param name="QuickFilterInfo">QuickFilterInfo</param>
/// <param name="NewObjectActionsInfo">New object creation commands</param>
/// <param name="ActionsInfo">Global actions info</param>
/// <param name="SavedQueriesUrl">Url for saved queries</param>
/// <param name="ReadOnlyQueries">Readonly status to modal dialogs show saved queries</param>
#pragma warning disable CA2227
public record GridContentInfo(
    IEdmEntityType TargetType,
    bool IsSearchSupported,
    bool IsDeleteSupported,
    DetailsListInfo DetailsListInfo,
    QuickFilterInfo QuickFilterInfo,
    NewObjectActionInfo[] NewObjectActionsInfo,
    ActionInfo[] ActionsInfo,
    string SavedQueriesUrl,
    bool ReadOnlyQueries) : ContentInfo
#pragma warning restore CA2227
{
}
