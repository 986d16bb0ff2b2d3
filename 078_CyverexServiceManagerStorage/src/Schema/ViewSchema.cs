/*
 * Presents a view under its own name and base table name while delegating columns, triggers and
 * column lookup to a TableSchema, which may hold the base table's layout rather than the view's.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Storage.Schema;

public class ViewSchema : IViewSchema
{
    private TableSchema _tableSchema;

    public ViewSchema(TableSchema tableSchema, string viewName, string baseTableName)
    {
        BaseTableName = baseTableName;
        Name = viewName;
        _tableSchema = tableSchema;
    }

    public string Name { get; }

    public string BaseTableName { get; }

    public IList<TableColumn> Columns
    {
        get
        {
            return _tableSchema.Columns;
        }
    }

    public IList<string> Triggers
    {
        get
        {
            return _tableSchema.Triggers;
        }
    }

    public TableColumn GetColumn(string name)
    {
        return _tableSchema.GetColumn(name);
    }
}
