namespace Cyverex.ServiceManager.Storage.Schema;

/// <summary>
/// Layout of a view over a base table.
/// </summary>
public interface IViewSchema : ITableSchema
{
    string BaseTableName { get; }
}
