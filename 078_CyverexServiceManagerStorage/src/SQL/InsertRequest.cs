/*
 * Builds and runs a single-row SQL INSERT from columns and values added one at a time, optionally
 * returning chosen columns of the inserted row. Callers add parameters first, then call an execute
 * method, which either opens its own connection or uses the connection and transaction of a given
 * scope. Columns and named parameters grow in step, so the nth column pairs with parameter pn, and
 * string values of compressed properties are wrapped in a compress call in the statement. Each
 * execution is timed by a storage counter, and any failure is rethrown through the error
 * translator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Dapper;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Storage.Extensions;
using Microsoft.Data.SqlClient;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class InsertRequest : IInsertRequest, IParameterizedRequest
    {
        private readonly IDatabaseConnectionService connectionFactory;
        private readonly IStorageErrorTranslator errorTranslator;
        private readonly IPerfCounterService perfCounterService;
        /// <summary>
        /// Column names in the order added; the entry at 0-based index i pairs with parameter
        /// p(i+1).
        /// </summary>
        private readonly List<string> columns = new List<string>();
        private readonly DynamicParameters parameters = new DynamicParameters();
        /// <summary>
        /// Names of parameters whose placeholder gets wrapped in a compress call.
        /// </summary>
        private readonly HashSet<string> compressedParameters = new HashSet<string>();
        /// <summary>
        /// Returned when no result columns were requested or the query yielded no row.
        /// </summary>
        private readonly Dictionary<string, object> EmptyResult = new Dictionary<string, object>();

        public InsertRequest(IDatabaseConnectionService connectionFactory, IStorageErrorTranslator errorTranslator, IPerfCounterService perfCounterService)
        {
            this.connectionFactory = connectionFactory;
            this.errorTranslator = errorTranslator;
            this.perfCounterService = perfCounterService;
        }

        public void AddParameter(PropDefinition propDef, object value)
        {
            // The inner overload adds the column first, so the name computed below is that of the
            // parameter just added; for example, the third call records p3.
            AddParameter(propDef.FullColumn, value);
            // Only string values are wrapped; other types are passed through unchanged. The text
            // is bound as a parameter value and its placeholder is wrapped in a compress call in
            // the statement.
            if (propDef.IsCompressed() && value is string)
            {
                compressedParameters.Add($"p{columns.Count}");
            }
        }

        public void AddParameter(string name, object value)
        {
            // A null name becomes an empty string so the column list keeps exactly one entry per
            // parameter; numbering is 1-based, so the first call adds p1.
            columns.Add(name ?? "");
            parameters.Add($"p{columns.Count}", value);
        }

        public Task<IDictionary<string, object>> ExecuteAsync(string tableName, ITransactionScope scope, bool tableWithTriggers, params string[] resultProps)
        {
            // Runs on the scope's connection and transaction, so the insert takes part in that
            // transaction.
            return ExecuteAsync(tableName, scope.Connection, scope?.Transaction, tableWithTriggers, resultProps);
        }

        public async Task<IDictionary<string, object>> ExecuteAsync(string tableName, bool tableWithTriggers, params string[] resultProps)
        {
            // The connection is opened here and disposed once the insert finishes; no transaction
            // is used.
            using var connection = await connectionFactory.OpenAsync();
            return await ExecuteAsync(tableName, connection, null, tableWithTriggers, resultProps);
        }

        public async Task<int> ExecuteNoQueryAsync(string tableName)
        {
            using var connection = await connectionFactory.OpenAsync();
            return await ExecuteNoQueryAsync(tableName, connection, null);
        }

        public Task<int> ExecuteNoQueryAsync(string tableName, ITransactionScope scope)
        {
            return ExecuteNoQueryAsync(tableName, scope.Connection, scope.Transaction);
        }

        /// <summary>
        /// Every parameter added so far becomes a placeholder, in the order added, matching the
        /// column list; a compressed one is wrapped in a compress call.
        /// </summary>
        private string GetValuePlaceholders()
        {
            // Example: with p1 plain and p2 compressed this yields "@p1 ,compress(@p2) ".
            return string.Join(",", parameters.ParameterNames.Select(item => compressedParameters.Contains(item) ? $"compress(@{item}) " : $"@{item} "));
        }

        private async Task<int> ExecuteNoQueryAsync(string tableName,
          IDbConnection connection, IDbTransaction transaction)
        {
            try
            {
                var sqlParameters = GetValuePlaceholders();
                // For columns Name and Data this gives INSERT INTO t (Name, Data) VALUES (@p1 ,@p2
                // ); the affected-row count is fed to the counter and returned.
                var command = $"INSERT INTO {tableName} ({string.Join(", ", columns)}) VALUES ({string.Join(",", new[] { sqlParameters })})";
                using var counter = perfCounterService.CreateStorageCounter(tableName, requestType.create);
                var result = await connection.ExecuteAsync(command, parameters,
                             transaction, connectionFactory.GetSettings().CommandTimeout);
                counter.AddProcessedItems(result);
                return result;
            }
            catch (Exception e)
            {
                // Any failure in building, counting or executing is rethrown as the translator's
                // exception.
                throw errorTranslator.Translate(e);
            }
        }

        private async Task<IDictionary<string, object>> ExecuteAsync(string tableName,
          IDbConnection connection, IDbTransaction transaction, bool tableWithTriggers, params string[] resultProps)
        {
            try
            {
                // A null or empty resultProps means no OUTPUT clause and an empty result.
                bool returnValues = resultProps?.Any() == true;
                var sqlParameters = GetValuePlaceholders();
                var outputPrefix = String.Empty;
                var outputSuffix = String.Empty;
                var outputProps = String.Empty;
                if (returnValues)
                {
                    // On SQL Server an OUTPUT clause that returns rows directly cannot target a
                    // table with enabled triggers, so inserted ids go into a table variable and
                    // the requested columns are read back by joining on id inside a transaction;
                    // the table needs a uniqueidentifier id column.
                    if (tableWithTriggers)
                    {
                        string resultPropsString = string.Join(", ", resultProps.Distinct().Select(a => $"b.{a}"));
                        outputPrefix = "DECLARE @idt TABLE (id uniqueidentifier); BEGIN TRAN;";
                        outputSuffix = $";SELECT {resultPropsString} FROM @idt a JOIN {tableName} b ON a.id = b.id; COMMIT;";
                        outputProps = " OUTPUT INSERTED.id INTO @idt ";
                    }
                    else
                    {
                        // For example, id and created give OUTPUT INSERTED.id, INSERTED.created;
                        // Distinct drops repeated names.
                        outputProps = $" OUTPUT {string.Join(", ", resultProps.Distinct().Select(a => $"INSERTED.{a}"))}";
                    }
                }
                // The OUTPUT clause sits between the column list and VALUES, where SQL Server
                // expects it.
                var command = $"{outputPrefix}INSERT INTO {tableName} ({string.Join(", ", columns)}){outputProps} VALUES ({string.Join(",", new[] { sqlParameters })}){outputSuffix}";
                using var counter = perfCounterService.CreateStorageCounter(tableName, requestType.create);
                var result = await connection.QueryFirstOrDefaultAsync<object>(command, parameters,
                             transaction, connectionFactory.GetSettings().CommandTimeout);
                // Exactly one row is inserted per call, so the counter gets 1 rather than an
                // affected-row count.
                counter.AddProcessedItems(1);
                // Dapper returns the row as a dictionary-like object; copying it with
                // OrdinalIgnoreCase lets callers look up columns regardless of case.
                if (result is IDictionary<string, object> dictionary && returnValues)
                {
                    return new Dictionary<string, object>(dictionary, StringComparer.OrdinalIgnoreCase);
                }
                return EmptyResult;

            }
            catch (Exception e)
            {
                throw errorTranslator.Translate(e);
            }
        }
    }
}
