namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// This type is Layout Fieldset's Group
/// </summary>
public class Group : LayoutItem
{
    /// <summary>
    /// Null means the group has no title.
    /// </summary>
    public string? Title { get; set; }
}
