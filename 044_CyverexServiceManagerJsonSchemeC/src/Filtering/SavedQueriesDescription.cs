using Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Filtering;

/// <summary>
/// This class has saved queries filed of initial query id name, and if we only want it to read field.
/// </summary>
public class SavedQueriesDescription
{
    /// <summary>
    /// Picker used to choose a saved query.
    /// </summary>
    public ObjectPicker? Picker { get; set; }
    /// <summary>
    /// This is for giving default value in Saved Queries.
    /// </summary>
    public string? InitialQueryId { get; set; }
    /// <summary>
    /// If we want to just reading mode.
    /// </summary>
    public bool? ReadOnly { get; set; }
}
