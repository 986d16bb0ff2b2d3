using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Navigation;

/// <summary>
/// This class shows list of items in one of Panel.
/// </summary>
public class Pivot : UIItem
{
    /// <summary>
    /// [Required]: a validated Pivot always has an item list. The list may still be empty.
    /// </summary>
    [Required]
    public IEnumerable<PivotItem> Items { get; set; } = default!;
    /// <summary>
    /// Its orientation is vertical but it did not work on UI.
    /// </summary>
    public bool? VerticalOrientation { get; set; }  
}
