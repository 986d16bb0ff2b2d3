/*
 * Builds and runs "DELETE FROM table WHERE condition" through Dapper, either on a newly opened
 * default connection or on a transaction scope's connection and transaction. The public overloads
 * check their arguments with EnsureThat, and conditions are joined into one string with AndJoin.
 * Every path ends in the private string overload, which times the call with a storage perf
 * counter, records the number of deleted rows and translates any exception before rethrowing it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Dapper;
using EnsureThat;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class DeleteRequest : IDeleteRequest
    {
        private readonly IDatabaseConnectionService connectionFactory;
        private readonly IStorageErrorTranslator errorTranslator;
        private readonly IPerfCounterService perfCounterService;
        public DeleteRequest(IDatabaseConnectionService connectionFactory, IPerfCounterService perfCounterService, IStorageErrorTranslator errorTranslator)
        {
            this.connectionFactory = connectionFactory;
            this.errorTranslator = errorTranslator;
            this.perfCounterService = perfCounterService;
        }
        /// <summary>
        /// Opens its own connection to the default storage, runs without a transaction, and
        /// disposes the connection when the method completes.
        /// </summary>
        public async Task<int> ExecuteAsync(CommandCondition condition, string tableName)
        {
            _ = EnsureArg.IsNotNull(condition);
            _ = EnsureArg.IsNotNullOrEmpty(tableName);
            using var connection = await connectionFactory.OpenAsync();
            // A single condition is wrapped in an array so it goes through the same AndJoin path
            // as several conditions.
            return await ExecuteAsync(new[] { condition }, tableName, connection, null);
        }
        public Task<int> ExecuteAsync(CommandCondition condition, string tableName, ITransactionScope scope)
        {
            _ = EnsureArg.IsNotNull(scope);
            _ = EnsureArg.IsNotNull(condition);
            _ = EnsureArg.IsNotNullOrEmpty(tableName);
            return ExecuteAsync(new[] { condition }, tableName, scope.Connection, scope.Transaction);
        }

        public Task<int> ExecuteAsync(IEnumerable<CommandCondition> conditions, string tableName, ITransactionScope scope)
        {
            _ = EnsureArg.IsNotNull(scope);
            _ = EnsureArg.IsNotNull(conditions);
            _ = EnsureArg.IsNotNullOrEmpty(tableName);
            return ExecuteAsync(conditions, tableName, scope.Connection, scope.Transaction);
        }

        /// <summary>
        /// The condition string is used verbatim, and unlike the other overloads this one performs
        /// no argument checks.
        /// </summary>
        public Task<int> ExecuteAsync(string condition, string tableName, ITransactionScope scope)
        {
            return ExecuteAsync(condition, tableName, scope.Connection, scope.Transaction);
        }
        private Task<int> ExecuteAsync(IEnumerable<CommandCondition> conditions, string tableName, System.Data.IDbConnection connection, System.Data.IDbTransaction? transaction)
        {
            // AndJoin turns the condition list into the single text placed after WHERE.
            var condition = conditions.AndJoin();
            return ExecuteAsync(condition, tableName, connection, transaction);
        }
        private async Task<int> ExecuteAsync(string condition, string tableName, System.Data.IDbConnection connection, System.Data.IDbTransaction? transaction)
        {
            try
            {
                var sql = $"DELETE FROM {tableName} WHERE {condition}";
                using (var counter = perfCounterService.CreateStorageCounter(tableName, requestType.delete))
                {
                    // The command timeout always comes from the default storage's settings,
                    // whatever connection is passed in; NoCache stops Dapper from caching
                    // information for this SQL text.
                    int rowsAffected = await connection.ExecuteAsync(new CommandDefinition(sql, transaction: transaction, commandTimeout: connectionFactory.GetSettings().CommandTimeout, flags: CommandFlags.NoCache));
                    // Deleted row counts are reported to the counter before it is disposed.
                    counter.AddProcessedItems(rowsAffected);
                    return rowsAffected;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including perf counter creation, surfaces as the translated
                // exception rather than the original one.
                throw errorTranslator.Translate(ex);
            }
        }
    }
}
