namespace Cyverex.ServiceManager.JsonScheme.Contracts.Commands;

/// <summary>
/// This record has Grid information.
/// </summary>
public class BriefGridInfo
{
    /// <summary>
    /// String of Condition.
    /// </summary>
    public string? Filter { get; init; }
    /// <summary>
    /// Property empty means that we can see all of property in one line.
    /// </summary>
    public string[]? Properties { get; init; }
    /// <summary>
    /// String of orderby that we want its priority.
    /// for example; assigneduserid, statusid, DESC.
    /// </summary>
    public string? OrderBy { get; init; }
    /// <summary>
    /// Name of Ascending or Descending.
    /// </summary>
    public string? OrderDirection { get; init; }
}
