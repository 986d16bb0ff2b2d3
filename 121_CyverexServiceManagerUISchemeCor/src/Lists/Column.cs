/*
 * One grid column: its key and display names, field and sorting field, width bounds, icon, sort
 * state and render options.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Lists;

public class Column
{
    [Required]
    public string Key { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string FieldName { get; set; }
    public string SortingFieldName { get; set; }
    /// <summary>
    /// Nullable widths and flags let an unset value differ from zero or false.
    /// </summary>
    public int? MinWidth { get; set; }
    public int? MaxWidth { get; set; }
    public ColumnActionsMode ColumnActionsMode { get; set; }
    public string IconName { get; set; }
    public bool? IconOnly { get; set; }
    public bool? IsSorted { get; set; }
    public bool? isSortedDescending { get; set; }
    public bool? isResizable { get; set; }
    public ColumnRenderOptions RenderOptions { get; set; }
}
