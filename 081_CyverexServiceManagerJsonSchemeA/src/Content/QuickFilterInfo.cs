using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content;
#pragma warning disable IDE0130
/// <summary>
/// Quick filter info
/// </summary>
/// <param name="SavedQueryAnnotations">List of saved queries</param>
/// <param name="DateFilterAnnotations">Enumerate custom quick date filters</param>
/// <param name="ShowSavedQueries">Show/Hide saved quries control</param>
#pragma warning disable CA2227
public record QuickFilterInfo(
    QueryPropAnnotation[] SavedQueryAnnotations,
    Dictionary<string, GraphObject[]> DateFilterAnnotations,
    bool ShowSavedQueries);
#pragma warning restore CA2227
