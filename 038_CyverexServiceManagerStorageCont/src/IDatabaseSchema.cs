/*
 * Contract for inspecting the live database schema: presence checks, column and index details, and
 * table and index listings. Lookups by name are synchronous, while listings and lookups by id are
 * asynchronous.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Schema;


namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseSchema
{
    bool IsTablePresent(string tableName);
    bool IsColumnPresent(string tableName, string column);
    /// <summary>
    /// The index name comes first and the table second, which is the reverse of IsColumnPresent.
    /// Swapping them still compiles.
    /// </summary>
    bool IsIndexPresent(string name, string tableName);
    bool IsConstraintPresent(string name, string tableName);
    bool IsTriggerPresent(string name, string tableName);
    bool IsProcedurePresent(string name);
    TableColumn[] GetTableColumns(string tableName);
    IndexColumn[] GetIndexColumns(string indexName);
    Task<IndexInfo[]> GetIndexesAsync();
    Task<TableInfo[]> GetTablesAsync();
    IndexInfo GetIndex(string name, string tableName);
    Task<TableInfo> GetTableAsync(string name);
    Task<IndexInfo> GetIndexByIdAsync(long objectId, long indexId);
    Task<TableInfo> GetTableByIdAsync(long id);
    Task SetTableDescriptionAsync(string tableName, string description);
    ITableSchema GetTable(string tableName);
}
