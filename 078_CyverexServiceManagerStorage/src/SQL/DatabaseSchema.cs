/*
 * Reads and edits SQL Server schema metadata for the 'dbo' schema. It can check whether tables,
 * indexes, default constraints, triggers and procedures exist, report per-table space and row
 * counts and per-index fragmentation, and list index column order. Presence checks build a
 * count(*) query over the sys catalog views, double any single quotes in names, and run the query
 * through a new request from the query factory. Size and fragmentation reports share one private
 * builder per kind, which filters by name or object id; the async methods wrap its result in an
 * already-completed task. Table descriptions are stored as an extended property, first by adding
 * it and then, if that fails, by updating it.
 */
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using log4net;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Storage.Schema;
using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage.SQL;

public class DatabaseSchema : IDatabaseSchema
{
    private readonly IDatabaseConnectionService connectionFactory;
    private readonly IFactory<IQueryRequest> queryFactory;
    private readonly IFactory<ICommandRequest> commandFactory;
    private readonly ILog logger;
    /// <summary>
    /// Used both when writing descriptions and when joining sys.extended_properties in
    /// GetTablesInfo, so the two always refer to the same property.
    /// </summary>
    private const string DescriptionProperty = "CyverexDescription";

    public DatabaseSchema(IDatabaseConnectionService connectionFactory, IFactory<IQueryRequest> queryFactory, IFactory<ICommandRequest>commandFactory, ILog logger)
    {
        this.connectionFactory = connectionFactory;
        this.logger = logger;
        this.queryFactory = queryFactory;
        this.commandFactory = commandFactory;
    }

    public bool IsColumnPresent(string tableName, string column)
    {
        // Any exception, such as a failed connection, becomes false, so callers cannot tell a
        // missing column from an unreachable database.
        try
        {
            return GetTable(tableName)?.GetColumn(column) is not null;
        }
        catch
        {
            return false;
        }
    }

    public ITableSchema GetTable(string tableName)
    {
        // Each call creates a new TableSchema bound to the connection service; nothing is cached
        // here.
        return new TableSchema(connectionFactory, tableName);
    }

    public TableColumn[] GetTableColumns(string tableName)
    {
        try
        {
            return GetTable(tableName)?.Columns.ToArray();
        }
        catch
        {
            return Array.Empty<TableColumn>();
        }
    }

    public IndexColumn[] GetIndexColumns(string indexName)
    {
        List<IndexColumn> result = new List<IndexColumn>();

        using (SqlConnection connection = connectionFactory.Open())
        {
            // The fourth restriction slot of the IndexColumns collection filters by index name.
            // The other slots are null, so an index name shared by two tables returns the columns
            // of both.
            DataTable tableReturn = connection.GetSchema("IndexColumns", new[] { null, null, null, indexName, null });
            foreach (DataRow row in tableReturn.Rows)
            {
                // The casts expect int and byte column types; any other type throws
                // InvalidCastException.
                IndexColumn column = new IndexColumn
                {
                    Name = row["COLUMN_NAME"].ToString(),
                    Position = (int)row["ORDINAL_POSITION"],
                    KeyType = (byte)row["KEYTYPE"]
                };

                result.Add(column);
            }
        }

        // The provider's row order is not relied on. For example, rows with positions 2 and 1 come
        // back ordered 1, 2, which is key order.
        return result.OrderBy(c => c.Position).ToArray();
    }

    public Task<IndexInfo[]> GetIndexesAsync()
    {
        // The query runs synchronously on the caller's thread, and the returned task has already
        // completed.
        return Task.FromResult(GetIndexesInfo());
    }

    public Task<TableInfo[]> GetTablesAsync()
    {
        return Task.FromResult(GetTablesInfo());
    }

    public IndexInfo GetIndex(string name, string tableName)
    {
        // Filters by index name across all dbo tables, then keeps the row for the given table;
        // returns null when none matches.
        return GetIndexesInfo(name).FirstOrDefault(a => a.TableName.Is(tableName));
    }

    public bool IsTablePresent(string tableName)
    {
        // Escape doubles quotes, so O'Brien becomes 'O''Brien' inside the literal.
        string query = $"SELECT count(*) FROM sys.tables WHERE name = '{Escape(tableName)}'";
        return QueryPresense(query);
    }

    public bool IsIndexPresent(string name, string tableName)
    {
        // OBJECT_ID yields NULL for an unknown table, so the count is 0 and the result is false.
        string query = $"SELECT count(*) FROM sys.indexes WHERE name = '{Escape(name)}' AND object_id = OBJECT_ID('{Escape(tableName)}')";
        return QueryPresense(query);
    }

    public bool IsConstraintPresent(string name, string tableName)
    {
        // Only default constraints are counted; check and foreign key constraints are not matched.
        string query = $"SELECT count(*) FROM sys.tables st "+
                       $"INNER JOIN sys.default_constraints dc ON st.object_id = dc.parent_object_id " +
                       $"WHERE st.Name = '{Escape(tableName)}' AND dc.Name = '{Escape(name)}'";
        return QueryPresense(query);
    }

    public bool IsTriggerPresent(string name, string tableName)
    {
        string query = $"SELECT count(*) FROM sys.triggers tr " +
                       $"INNER JOIN sys.tables t ON t.object_id = tr.parent_id " +
                       $"WHERE t.name = '{Escape(tableName)}' and tr.name = '{Escape(name)}'";

        return QueryPresense(query);
    }

    public bool IsProcedurePresent(string name)
    {
        string query = $"SELECT count(*) FROM sys.procedures WHERE name = '{Escape(name)}'";
        return QueryPresense(query);
    }

    private static string Escape(string value)
    {
        // A null value stays null, and interpolating null produces an empty literal ''.
        return value?.Replace("'", "''");
    }

    private bool QueryPresense(string query)
    {
        IQueryRequest request = queryFactory.GetInstance();
        // A count above zero means present; an empty result gives 0, and null compares as false.
        long? result = request.Query<long>(new Query(query, "Database schema")).FirstOrDefault();
        return result > 0;
    }

    public Task<TableInfo> GetTableAsync(string name)
    {
        return Task.FromResult(GetTablesInfo(name).FirstOrDefault());
    }

    public Task<IndexInfo> GetIndexByIdAsync(long objectId, long indexId)
    {
        // Passing a null name forces the object-id branch of the predicate.
        return Task.FromResult(GetIndexesInfo(null, objectId, indexId).FirstOrDefault());
    }

    public Task<TableInfo> GetTableByIdAsync(long id)
    {
        return Task.FromResult(GetTablesInfo(null, id).FirstOrDefault());
    }

    private IndexInfo[] GetIndexesInfo(string name = null, long id = 0, long indexId = 0)
    {
        string predicate = "WHERE Schemas.name = 'dbo'";
        // A name filter takes priority over the ids: if a name is given, the ids are ignored. An
        // id of 0 means no id filter, so indexId alone never filters.
        if (!string.IsNullOrEmpty(name))
        {
            predicate += " AND Idx.[Name] = '" + Escape(name) + "'";
        }
        else if (id != 0)
        {
            predicate = $"{predicate} AND Idx.[object_id] = {id} AND Idx.[index_id] = {indexId}";
        }

        // The dm_db_index_physical_stats call in SAMPLED mode covers every index in the current
        // database before the filter is applied. UsedSpace is an estimate: average record size
        // times record count.
        string query = "SELECT t.[name] AS TableName, Idx.[Name] AS Name, Idx.[object_id] AS ObjectId, Idx.[index_id] AS IndexId, index_type_desc as Type, ROUND(avg_fragmentation_in_percent,2) AS Fragmentation, record_count AS RecordCount, (avg_record_size_in_bytes * record_count) as UsedSpace\r\n" +
                       "            FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'SAMPLED') ips\r\n" +
                       "            INNER JOIN sys.tables t on t.[object_id] = ips.[object_id]\r\n" +
                       "            INNER JOIN sys.schemas Schemas on t.[schema_id] = Schemas.[schema_id]\r\n" +
                       "            INNER JOIN sys.indexes Idx ON (ips.object_id = Idx.object_id) AND (ips.index_id = Idx.index_id)\r\n" +
                       $"            {predicate}\r\n" +
                       "            ORDER BY Fragmentation DESC";
        // Results are sorted again in memory by fragmentation, highest first.
        return queryFactory.GetInstance().Query<IndexInfo>(new Query(query, "Database schema"), 0)
                           .OrderByDescending(item => item.Fragmentation).ToArray();
    }

    private TableInfo[] GetTablesInfo(string name = null, long id = 0)
    {
        // Unlike the index builder, the name and id filters are combined with AND here.
        string predicate = string.IsNullOrEmpty(name) ? string.Empty : " AND t.Name = '" + Escape(name) + "'";
        if (id != 0)
        {
            predicate = $"{predicate} AND t.object_id = {id}";
        }

        // Page counts are cast to BIGINT before multiplying, which avoids int overflow. For
        // example, 3 total pages and 2 used give TotalSpace 24576, UsedSpace 16384 and UnusedSpace
        // 8192. Because p.Rows is in the GROUP BY, a table whose partitions report different row
        // counts appears once per distinct count.
        string query = $@"SELECT t.Name AS Name, t.object_id AS ObjectId, p.Rows AS RecordCount, CAST(SUM(a.total_pages) as BIGINT) * 8192 AS TotalSpace, CAST(SUM(a.used_pages) as BIGINT) *8192 AS UsedSpace, CAST((SUM(a.total_pages) - SUM(a.used_pages)) as BIGINT) *8192 AS UnusedSpace, e.value as Description
            FROM sys.tables t
            INNER JOIN sys.indexes i ON t.object_id = i.object_id
            INNER JOIN sys.partitions p ON i.object_id = p.object_id AND i.index_id = p.index_id
            INNER JOIN sys.allocation_units a ON p.partition_id = a.container_id

            LEFT OUTER JOIN sys.extended_properties e ON t.object_id = e.major_id AND e.name = '{DescriptionProperty}'
            LEFT OUTER JOIN sys.schemas s ON t.schema_id = s.schema_id
            WHERE t.Name NOT LIKE 'dt%' AND t.is_ms_shipped = 0 AND i.object_id > 255 AND s.name = 'dbo' {predicate}
            GROUP BY t.Name, t.object_id, p.Rows, e.value
            ORDER BY t.Name";

        // The in-memory sort by TotalSpace, largest first, replaces the query's ORDER BY t.Name.
        return queryFactory.GetInstance().Query<TableInfo>(new Query(query, "Database schema"), 0)
                           .OrderByDescending(item => item.TotalSpace).ToArray();
    }

    private IEnumerable<string> GetTables()
    {
        return GetTables("BASE TABLE");
    }


    /// <summary>
    /// This is an iterator, so the connection opens on the first MoveNext and is disposed when
    /// enumeration ends or the enumerator is disposed.
    /// </summary>
    private IEnumerable<string> GetTables(string type)
    {
        using SqlConnection connection = connectionFactory.Open();
        // The fourth restriction of the Tables collection is the table type; "BASE TABLE" excludes
        // views.
        DataTable tableReturn = connection.GetSchema("Tables", new[] { null, null, null, type });
        foreach (DataRow row in tableReturn.Rows)
        {
            foreach (DataColumn col in tableReturn.Columns)
            {
                // Only the TABLE_NAME column of each row is yielded.
                if (col.ColumnName == "TABLE_NAME")
                {
                    yield return row[col].ToString();
                }
            }
        }
    }

    public async Task SetTableDescriptionAsync(string tableName, string description)
    {
        // sp_addextendedproperty fails when the property already exists, and that failure leads to
        // the update. Any other failure also triggers the update attempt; if the update fails too,
        // it is only logged.
        string cmd = $"exec sp_addextendedproperty @name = N'{DescriptionProperty}' ,@value = N'{Escape(description)}' ,@level0type = N'Schema', @level0name = 'dbo' ,@level1type = N'Table',  @level1name = '{Escape(tableName)}'";
        bool success = await TryExecuteCommandAsync(cmd, tableName);
        if (!success)
        {
            cmd = $"exec sp_updateextendedproperty @name = N'{DescriptionProperty}' ,@value = N'{Escape(description)}' ,@level0type = N'Schema', @level0name = 'dbo' ,@level1type = N'Table',  @level1name = '{Escape(tableName)}'";
            await TryExecuteCommandAsync(cmd, tableName);
        }
    }

    private async Task<bool> TryExecuteCommandAsync(string cmd, string target)
    {
        try
        {
            await commandFactory.GetInstance().ExecuteAsync(cmd, 0, target);
            return true;
        }
        catch(Exception ex)
        {
            // The error is logged at Info level and swallowed, and the log includes the full
            // command text.
            logger.Info("Unable to execute cmd '" + cmd + "': " + ex.Message);
            return false;
        }
    }
}
