using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Navigation;

/// <summary>
/// This class is for making items that require to list in Pivot class.
/// </summary>
public class PivotItem
{
    /// <summary>
    /// Name of item.
    /// </summary>
    [Required]
    public string? HeaderText { get; set; }
    /// <summary>
    /// JsonFile path.
    /// </summary>
    [Required]
    public string SchemePath { get; set; } = default!;
    /// <summary>
    /// Null means the item uses its scheme without a custom view.
    /// </summary>
    public string? CustomView { get; set; }
}
