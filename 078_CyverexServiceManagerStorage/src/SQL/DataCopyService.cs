/*
 * Copies table data between SQL Server databases and tables. Column lists come from sys.columns
 * queries or from the schema service, and are intersected between source and target so only names
 * present in both are copied. A copy runs in one of three ways: a SqlDataReader streamed into
 * SqlBulkCopy across two transaction scopes, a single INSERT ... SELECT statement, or an in-memory
 * bulk copy of dictionaries through IBulkCopyRequest. Optional cleanup deletes all target rows
 * first, and most database calls run through the storage retry policy, so a whole attempt can be
 * repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using System.Threading;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Contracts;
using System.Collections;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Microsoft.Data.SqlClient;
using Cyverex.ServiceManager.Storage;
using log4net;

namespace Cyverex.ServiceManager.Storage.SQL;

public class DataCopyService : IDataCopyService
{
    private readonly IDatabaseCommands databaseCommands;
    private readonly IDatabaseConnectionService connectionService;
    private readonly IStorageErrorRetry storageRetry;
    private readonly ILog logger;
    private readonly IPerfCounterService perfCounterService;

    public DataCopyService(IDatabaseCommands databaseCommands, IDatabaseConnectionService connectionService, IPerfCounterService perfCounterService, IStorageErrorRetry storageRetry, ILog logger)
    {
        this.databaseCommands = databaseCommands;
        this.connectionService = connectionService;
        this.perfCounterService = perfCounterService;
        this.storageRetry = storageRetry;
        this.logger = logger;
    }

    public async Task<IEnumerable<string>> GetTableColumns(string table, string storage, bool excludeComputed = false)
    {
        // Computed columns are left out when requested because SQL Server does not accept inserted
        // values for them.
        var computed = excludeComputed ? "AND c.is_computed = 0" : "";
        // The table name is quoted by doubling single quotes. Only the table name is matched, in
        // any schema, so same-named tables in two schemas return the columns of both.
        var query = $"SELECT c.name \n" +
                    $"FROM sys.columns AS c JOIN sys.tables AS t \n" +
                    $"ON c.object_id = t.object_id \n" +
                    $"WHERE t.name = '{table?.Replace("'", "''")}' {computed} \n";

        return await databaseCommands.CreateQueryRequest().QueryAsync<string>(new Query(query), storage);
    }

    public async Task<IEnumerable<string>> GetCommonColumnsToCopyAsync(string sourceStorage, string sourceTable, string targetStorage, string targetTable)
    {
        // Both column queries run inside one retry, so a failure in either repeats both.
        return await storageRetry.ExecuteAsync(async () =>
        {
            var srcColNames = await GetTableColumns(sourceTable, sourceStorage, true);
            var tgtColNames = await GetTableColumns(targetTable, targetStorage, true);

            // Intersect keeps the target's order and drops duplicates. For example, target [Id,
            // Name, Extra] and source [Name, Id] give [Id, Name].
            return tgtColNames.Intersect(srcColNames);
        });
    }

    public async Task CopyAsync(string sourceStorage, string sourceTable, string targetStorage, string targetTable, string filter, bool cleanup, IEnumerable<string> excludedColumns, CancellationToken token = default)
    {
        IEnumerable<string> colsToCopy = await GetCommonColumnsToCopyAsync(sourceStorage, sourceTable, targetStorage, targetTable);
        // A null or empty exclusion list leaves the common columns unchanged.
        if (excludedColumns?.Any() == true)
        {
            colsToCopy = colsToCopy.Except(excludedColumns).ToArray();
        }
        // This path uses the default keepIdentity of true.
        await CopyAsync(sourceStorage, sourceTable, targetStorage, targetTable, colsToCopy, filter, cleanup, token: token);
    }

    public async Task CopyAsync(
        string sourceStorage, 
        string sourceTable, 
        string targetStorage, 
        string targetTable, 
        IEnumerable<string> columns, 
        string filter, 
        bool cleanup,
        bool keepIdentity = true,
        CancellationToken token = default)
    {
        // Cleanup runs on its own connection, outside the copy's transactions and before them.
        if (cleanup)
        {
            await CleanTargetAsync(targetStorage, targetTable);
        }

        // The whole copy is one retry unit. Each attempt opens fresh source and target scopes and
        // re-reads the source.
        await storageRetry.ExecuteAsync(async () =>
        {
            using IScopedService<ITransactionScope> source = await databaseCommands.CreateTransactionScopeAsync(sourceStorage);
            using IScopedService<ITransactionScope> target = await databaseCommands.CreateTransactionScopeAsync(targetStorage);
            
            SqlConnection scrConnection = source.Instance.Connection;
            SqlConnection targetConnection = target.Instance.Connection;

            // The filter is appended verbatim after WHERE, so it must be a complete T-SQL
            // predicate.
            string query = $"SELECT * FROM {sourceTable}";
            if (!string.IsNullOrEmpty(filter))
            {
                query += $" WHERE {filter}";
            }

            using IPerfCounter counter = perfCounterService.CreateStorageCounter(targetTable, requestType.create);
            using SqlCommand srcCommand = new SqlCommand(query, scrConnection, source.Instance.Transaction);
            // A timeout of 0 lets the source query run without a time limit.
            srcCommand.CommandTimeout = 0;
            using (SqlDataReader reader = await srcCommand.ExecuteReaderAsync(token))
            {
                SqlBulkCopyOptions options = SqlBulkCopyOptions.Default;
                if (keepIdentity)
                {
                    // KeepIdentity writes the source's identity values instead of letting the
                    // target generate new ones.
                    options |= SqlBulkCopyOptions.KeepIdentity;
                }

                using SqlBulkCopy bulkCopy = new SqlBulkCopy(targetConnection, options, target.Instance.Transaction);
                bulkCopy.BulkCopyTimeout = 0;
                bulkCopy.DestinationTableName = targetTable;

                // Columns are mapped by identical names. If the list is empty, no mappings are
                // added and SqlBulkCopy falls back to matching columns by ordinal position.
                foreach (var column in columns)
                {
                    bulkCopy.ColumnMappings.Add(column, column);
                }

                logger.Info($@"Copying {scrConnection.DataSource}\{scrConnection.Database}:{sourceTable} to {targetConnection.DataSource}\{targetConnection.Database}:{targetTable}");
                await bulkCopy.WriteToServerAsync(reader);

                counter.AddProcessedItems(bulkCopy.RowsCopied);
            }

            // Commits happen only after the reader is disposed and the bulk copy has finished. The
            // source is committed before the target.
            source.Instance.Commit();
            target.Instance.Commit();
        });
    }

    public async Task CopyAsync(string source, string target, bool cleanup, IEnumerable<Dictionary<string, object>> extraValues = null)
    {
        // The schema service returns an empty array when it fails to read a table, which leaves no
        // common columns and leads to the NotSupportedException below.
        var columnsFromSource = databaseCommands.Schema.GetTableColumns(source).Select(c => c.Name);
        var columnsFromTarget = databaseCommands.Schema.GetTableColumns(target).Select(c => c.Name);

        var columns = columnsFromSource.Intersect(columnsFromTarget);

        if (!columns.Any()) throw new NotSupportedException();

        // Column names are bracket-quoted, and the source name has ']' doubled. For example, a]b
        // becomes [a]]b].
        var columnSet = string.Join(", ", columns.Select(c => "[" + c + "]"));
        await CopyAsync($"SELECT {columnSet} FROM [{source?.Replace("]", "]]")}]", target, columns, cleanup, extraValues);
    }

    public async Task CopyAsync(string expression, string target, IEnumerable<string> columns, bool cleanup, IEnumerable<Dictionary<string, object>> extraValues = null)
    {
        if (cleanup)
        {
            // A null storage is passed, and this check runs before the column list is validated.
            await CleanTargetAsync(null, target);
        }

        if (columns == null || !columns.Any()) throw new NotSupportedException();

        //Se acrescentar valores por defeito que não estão presentes no source, inserimos eles.
        if (extraValues != null && extraValues.Any()) 
        {
            //Percorre a lista de dicionarios (colunas, valores) e insere 1 a 1.
            foreach(var valuesDic in extraValues)
            {
                // Each dictionary becomes its own insert. Keys not in columns are dropped, and
                // every insert is retried separately before the main INSERT ... SELECT runs.
                IInsertRequest insertRequest = databaseCommands.CreateInsertRequest();
                foreach(var val in valuesDic)
                {
                    if (columns.Contains(val.Key)) //Aceita apenas colunas que estão presentes em columns
                    {
                        insertRequest.AddParameter(val.Key, val.Value);
                    }
                }

                await storageRetry.ExecuteAsync(() => insertRequest.ExecuteNoQueryAsync(target));
            }

            logger.Info($"Create {extraValues.Count()} custom values in {target}");
        }

        logger.Info($"Copying data to {target}");
        var request = databaseCommands.CreateCommandRequest();
        string copyColumns = string.Join(", ", columns.Select(c => "[" + c + "]"));
        // The copy is a single server-side INSERT ... SELECT. The expression must return its
        // columns in the same order as copyColumns.
        await storageRetry.ExecuteAsync(() => request.ExecuteAsync($"INSERT INTO [{target?.Replace("]", "]]")}] ({copyColumns}) {expression}", 0, target));
    }

    public async Task CleanTargetAsync(string targetStorage, string targetTable)
    {
        await storageRetry.ExecuteAsync(async () =>
        {
            using SqlConnection target = await connectionService.OpenAsync(targetStorage);
            using IPerfCounter counter = perfCounterService.CreateStorageCounter(targetTable, requestType.delete);
            // Every row of the table is deleted. The name is bracket-quoted with ']' doubled.
            string exp = "DELETE FROM [" + targetTable?.Replace("]", "]]") + "] ";

            // The affected-row count returned by Dapper feeds the delete counter.
            var affectedRows = await Dapper.SqlMapper.ExecuteAsync(target, exp, commandTimeout: 0);
            counter.AddProcessedItems(affectedRows);
        });
    }

    public async Task CopyAsync(IEnumerable<IDictionary<string, object>> values, string target, IEnumerable<string> columns)
    {
        // Null or empty input returns before any request or connection is created.
        if (values == null || !values.Any())
        {
            return;
        }

        // A single request buffers every row, and it is built only once, outside the retry.
        IBulkCopyRequest copyRequest = databaseCommands.CreateCopyRequest();

        foreach (IDictionary<string, object> value in values)
        {
            copyRequest.AddRow();

            foreach (var column in columns)
            {
                // A missing key leaves colValue null, so absent columns are sent as null.
                value.TryGetValue(column, out var colValue);
                copyRequest.SetValue(column, colValue);
            }
        }

        // A retry re-executes the same buffered request inside a new transaction scope.
        await storageRetry.ExecuteAsync(async () =>
        {
            using var scope = await databaseCommands.CreateTransactionScopeAsync();
            await copyRequest.ExecuteAsync(target, scope.Instance);
            // The commit happens only after ExecuteAsync completes without an exception.
            scope.Instance.Commit();
        });
    }
}
