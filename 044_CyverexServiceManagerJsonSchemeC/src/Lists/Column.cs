/*
 * Describes one column of the grid lists; DetailsList, FixedList and ObjectPicker each take Column
 * collections. Key and FieldName are the only required members, and the rest are nullable or
 * defaulted, with both an IconName string and an Icon object available.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// A single column of a grid based list.
/// </summary>
public class Column
{
    public string? DisplayName { get; set; }
    [Required]
    public string Key { get; set; } = default!;
    [Required]
    public string FieldName { get; set; } = default!;
    public string? SortingFieldName { get; set; }
    public int? MinWidth { get; set; }
    public int? MaxWidth { get; set; }
    public string? IconName { get; set; }
    public bool? IconOnly { get; set; }
    public Icon? Icon { get; set; }
    public bool? Resizable { get; set; }
    public bool? IsSorted { get; set; }
    public bool? IsSortedDescending { get; set; }
    /// <summary>
    /// Not nullable, so it always carries a value, the enum's default when unset.
    /// </summary>
    public ColumnActionsMode ColumnActionsMode { get; set; }
    public ColumnRenderOptions? RenderOptions { get; set; }
    public int? Position { get; set; }
    public string? GroupByTitle { get; init; }
}
