/*
 * Grid component with columns, items, selection, a load action, click actions, filter, grouping,
 * refresh mode and paging settings.
 */
using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.Lists;
public class DetailsList : UIComponent
{
    public DetailsListLayoutMode LayoutMode { get; set; }
    public IEnumerable<Column> Columns { get; set; }
    public object[] Items { get; set; }
    /// <summary>
    /// Not nullable, so an unset value is DateTime.MinValue rather than absent.
    /// </summary>
    public DateTime LastUpdated { get; set; }
    public string[] SelectedIds { get; set; }
    public AjaxAction LoadAction { get; set; }
    public UIAction ItemClickAction { get; set; }
    public UIAction ColumnClickAction { get; set; }
    public SelectionMode SelectionMode { get; set; }
    public FilterInfo Filter { get; set; }
    public string GroupBy { get; set; }
    public string NotificationSource { get; set; }
    public string Label { get; set; }
    public RefreshMode RefreshMode { get; set; }
    /// <summary>
    /// Plain bool that defaults to false, while PageSize is nullable and may stay unset.
    /// </summary>
    public bool SupportPaging { get; set; }
    public int? PageSize { get; set; }
}
