/*
 * Collects column values for a single UPDATE statement and runs it against one table. Values are
 * added through AddParameter and keyed by full column name, or by plain name when there is none.
 * ExecuteAsync builds the SQL in GetCommand and runs it through Dapper, either on a fresh
 * connection or on the connection and transaction of a given scope. The number of affected rows is
 * reported to a storage perf counter, and any failure is passed through the error translator.
 */
using System.Data;
using System.Text;
using Dapper;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Microsoft.Data.SqlClient;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;

// ReSharper disable UseDeconstructionOnParameter
namespace Cyverex.ServiceManager.Storage.SQL;

public class UpdateRequest : IUpdateRequest
{
    /// <summary>
    /// Keyed by FullColumnName, or by Name when FullColumnName is null. Adding the same key again
    /// replaces the earlier value, so the last value wins.
    /// </summary>
    private readonly Dictionary<string, ColumnValue> columnValues = new();
    private readonly IDatabaseConnectionService connectionFactory;
    private readonly IPerfCounterService perfCounterService;
    private readonly IStorageErrorTranslator errorTranslator;

    public UpdateRequest(IDatabaseConnectionService connectionFactory, IPerfCounterService perfCounterService,
        IStorageErrorTranslator errorTranslator)
    {
        this.connectionFactory = connectionFactory;
        this.errorTranslator = errorTranslator;
        this.perfCounterService = perfCounterService;
    }

    public void AddParameter(PropDefinition propDef, object? value)
    {
        var columnValue = new ColumnValue
        {
            Name = propDef.Name,
            FullColumnName = propDef.FullColumn,
            Value = value,
            Compressed = propDef.IsCompressed()
        };

        AddParameter(columnValue);
    }

    public void AddParameter(string name, object? value)
    {
        var columnValue = new ColumnValue
        {
            Name = name,
            Value = value
        };

        AddParameter(columnValue);
    }

    public async Task ExecuteAsync(IEnumerable<CommandCondition> conditions, string tableName, string? source = null)
    {
        // The connection is opened even when no values were added. It is disposed in finally
        // whether the update succeeds or throws.
        var connection = await connectionFactory.OpenAsync();
        try
        {
            await InnerExecuteAsync(conditions, tableName, connection, null, source);
        }
        finally
        {
            connection?.Dispose();
        }
    }

    public Task ExecuteAsync(IEnumerable<CommandCondition> conditions, string tableName,
        ITransactionScope? scope, string? source = null)
    {
        // With a scope, the scope's connection and transaction are used and left open for the
        // caller, so the scope must already have been begun.
        if (scope != null)
            return InnerExecuteAsync(conditions, tableName,
                scope.Connection, scope.Transaction, source);

        return ExecuteAsync(conditions, tableName, source);
    }

    private async Task InnerExecuteAsync(IEnumerable<CommandCondition> conditions, string tableName,
        IDbConnection connection, IDbTransaction? transaction, string? source)
    {
        // With no values there is no SET list, so nothing is sent to the database.
        if (!columnValues.Any()) return;

        try
        {
            using var counter = perfCounterService.CreateStorageCounter(tableName, requestType.modify);
            var count = await connection.ExecuteAsync(GetCommand(conditions, tableName, transaction, source));
            counter.AddProcessedItems(count);
        }
        catch (Exception e)
        {
            // The translated exception is thrown in place of the original one.
            throw errorTranslator.Translate(e);
        }
    }
    
    private CommandDefinition GetCommand(IEnumerable<CommandCondition> conditions, string tableName, 
        IDbTransaction? transaction, string? source)
    {
        var parameters = new DynamicParameters();
        var columns = new List<string>();
        
        foreach (var columnValue in columnValues.Values)
        {
            var columnName = columnValue.FullColumnName ?? columnValue.Name;
            var value = columnValue.Value;

            // A null value is written as a literal NULL rather than as a parameter.
            if (value == null)
                columns.Add($"{columnName} = NULL");
            else
            {
                // The parameter name is the column's position in the SET list, which keeps names
                // unique. For example, A = null and B = 5 give "A = NULL, B = @p1".
                var parameterName = $"p{columns.Count}";
                // For a compressed column, only string and byte[] values are wrapped in
                // compress(); values of other types are assigned as they are.
                if (columnValue.Compressed)
                    if (value is string || value is byte[])
                        columns.Add($"{columnName} = compress(@" + parameterName + ")");
                    else
                        columns.Add($"{columnName} = @" + parameterName);
                else
                    columns.Add($"{columnName} = @" + parameterName);
                
                parameters.Add(parameterName, value);
            }
        }

        var sqlBuilder = new StringBuilder();
        sqlBuilder.Append("UPDATE " + tableName + " SET " + string.Join(", ", columns));

        if (!source.IsEmpty())
            sqlBuilder.Append($" FROM {source}");
        
        // When the joined conditions are empty, no WHERE clause is added, and the update covers
        // every row of the table or of the FROM source.
        var condition = conditions.AndJoin();
        if (condition.Any())
            sqlBuilder.Append(" WHERE " + condition);

        // NoCache stops Dapper from caching data for this SQL text, which changes with the set of
        // columns. The timeout comes from the connection settings.
        return new CommandDefinition(sqlBuilder.ToString(), parameters, transaction,
            connectionFactory.GetSettings().CommandTimeout, null, CommandFlags.NoCache); 
    }

    private void AddParameter(ColumnValue columnValue)
    {
        var key = columnValue.FullColumnName ?? columnValue.Name;
        columnValues[key] = columnValue;
    }
}
