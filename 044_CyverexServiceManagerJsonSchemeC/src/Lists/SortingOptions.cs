namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// Initial sorting of a list.
/// </summary>
public class SortingOptions
{
    /// <summary>
    /// FieldName names the column to sort by.
    /// </summary>
    public string? FieldName { get; set; }
    /// <summary>
    /// Lower-case leading letter, so the member name differs in case from
    /// Column.IsSortedDescending.
    /// </summary>
    public bool? isSortedDescending { get; set; }
}
