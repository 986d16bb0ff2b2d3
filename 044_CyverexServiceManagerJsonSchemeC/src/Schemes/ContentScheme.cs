using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Filtering;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

/// <summary>
/// This Type is like a Table.
/// This class has Entity Type like User and basic table props.
/// </summary>
public class ContentScheme : Scheme
{
    /// <summary>
    /// The entity type the table lists.
    /// </summary>
    public string? TargetType { get; set; }
    /// <summary>
    /// This is a Property Path for the Request.
    /// </summary>
    public string? EntitySetPath { get; set; }
    /// <summary>
    /// CommandBar, FilterBar and DetailsList are init-only and can be set only during object
    /// creation.
    /// </summary>
    public CommandBar? CommandBar { get; init; }
    public QuickFilterBar? FilterBar { get; init; }
    public DetailsList? DetailsList { get; init; }
    /// <summary>
    /// Null means no saved-query selector is described.
    /// </summary>
    public SavedQueriesDescription? SavedQueries { get; set; }
    /// <summary>
    /// Nullable; null leaves search support undecided in the payload.
    /// </summary>
    public bool? IsSearchSupported { get; set; }
}
