/*
 * Runs SQL text from a Query through Dapper and wraps each call in a storage performance counter.
 * The counter is keyed by the query's TargetName, or "Other" when that is null, and records how
 * many items came back. Typed methods return buffered arrays or a single first item. Untyped
 * methods go through ExecuteAsync, which returns rows as column-name dictionaries. When the query
 * lists expanded scopes, it folds the flat joined rows into one dictionary per entity with nested
 * collections per joined table. Connections opened here are disposed before returning; the scope
 * overload leaves the scope's connection and transaction alone.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System.Data;
using Dapper;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class QueryRequest : IQueryRequest
    {
        /// <summary>
        /// Once Dapper's cached SQL count exceeds this, ExecuteAsync purges the whole cache before
        /// running its query.
        /// </summary>
        private const int MaxDapperCacheDefinitions = 100;
        private readonly Cyverex.ServiceManager.Storage.Contracts.SQL.IDatabaseConnectionService connectionFactory;
        private readonly IPerfCounterService perfCounterService;

        public QueryRequest(Cyverex.ServiceManager.Storage.Contracts.SQL.IDatabaseConnectionService connectionFactory, IPerfCounterService perfCounterService)
        {
            this.connectionFactory = connectionFactory;
            this.perfCounterService = perfCounterService;
        }

        /// <summary>
        /// Opens a connection with no storage argument. A null result from Dapper becomes an empty
        /// array, so the counter and the caller always get a materialized array.
        /// </summary>
        public IEnumerable<T> Query<T>(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query, int? timeout)
        {
            using (var connection = this.connectionFactory.Open())
            {
                using (var counter = this.perfCounterService.CreateStorageCounter(query.TargetName ?? "Other", requestType.search))
                {
                    var items = connection.Query<T>(new CommandDefinition(query.CommandText, null, null, this.GetTimeout(timeout), null, CommandFlags.Buffered, this.GetToken()))?.ToArray() ?? Array.Empty<T>();
                    counter.AddProcessedItems(items.Length);
                    return items;
                }
            }
        }

        /// <summary>
        /// Like Query, but opens the named storage asynchronously. Results are copied to an array
        /// before the connection is disposed.
        /// </summary>
        public async Task<IEnumerable<T>> QueryAsync<T>(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query, string storage, int? timeout)
        {
            using (var connection = await this.connectionFactory.OpenAsync(storage))
            {
                using (var counter = this.perfCounterService.CreateStorageCounter(query.TargetName ?? "Other", requestType.search))
                {
                    var items = (await connection.QueryAsync<T>(new CommandDefinition(query.CommandText, null, null, this.GetTimeout(timeout), null, CommandFlags.Buffered, this.GetToken()))).ToArray();
                    counter.AddProcessedItems(items.Length);
                    return items;
                }
            }
        }

        /// <summary>
        /// Fetches all rows buffered but returns only the first, or default(T) when there are none.
        /// The counter records 1 even when no row matched.
        /// </summary>
        public async Task<T> QuerySingleAsync<T>(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query, string storage, int? timeout = null)
        {
            using (var connection = await connectionFactory.OpenAsync(storage))
            {
                using (var counter = this.perfCounterService.CreateStorageCounter(query.TargetName ?? "Other", requestType.search))
                {
                    var items = await connection.QueryAsync<T>(new CommandDefinition(query.CommandText, null, null, this.GetTimeout(timeout), null, CommandFlags.Buffered, this.GetToken()));
                    counter.AddProcessedItems(1);
                    return items.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Runs on the scope's connection and transaction without disposing either, and counts the
        /// call as an operation. Returns the first row, or null when none came back.
        /// </summary>
        public async Task<IDictionary<string, object>> QuerySingleRowAsync(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query, ITransactionScope scope)
        {
            return (await ExecuteAsync(query, scope.Connection, scope.Transaction, requestType.operation))?.FirstOrDefault();
        }

        public async Task<IEnumerable<IDictionary<string, object>>> QueryAsync(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query)
        {
            using (var connection = await this.connectionFactory.OpenAsync())
            {
                return await this.ExecuteAsync(query, connection, null, requestType.search);
            }
        }

        public async Task<IDictionary<string, object>> QuerySingleRowAsync(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query)
        {
            using (var connection = await this.connectionFactory.OpenAsync())
            {
                return (await ExecuteAsync(query, connection, null, requestType.operation))?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Shared path for the dictionary-returning methods; the timeout always comes from the
        /// connection settings.
        /// </summary>
        private async Task<IEnumerable<IDictionary<string, object>>> ExecuteAsync(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query, IDbConnection connection, IDbTransaction transaction, requestType operationType)
        {
            // make sure the internal dapper call/query cache doesn't get too big    
            if (SqlMapper.GetCachedSQLCount() > MaxDapperCacheDefinitions)
            {
                SqlMapper.PurgeQueryCache();
            }
            using (var counter = this.perfCounterService.CreateStorageCounter(query.TargetName ?? "Other", operationType))
            {
                // Buffered dynamic rows are cast to dictionaries of column name to value. The
                // counter below counts these raw rows, not the grouped entities DisjoinRows may
                // produce.
                var rows = (await connection.QueryAsync<dynamic>(new CommandDefinition(query.CommandText, null, transaction, this.GetTimeout(null), null, CommandFlags.Buffered, GetToken())))
                    .Cast<IDictionary<string, object>>()
                    .ToList();

                counter.AddProcessedItems(rows.Count);
                if (query.ExpandedScopes == null || !query.ExpandedScopes.Any())
                {
                    return rows;
                }
                return DisjoinRows(query, rows);
            }
        }

        /// <summary>
        /// Groups flat joined rows by the value of the EntityKey column. Columns are split into
        /// table, column and joined source. Columns of EntityScope are copied from the first row of
        /// each entity only. Every other non-null column is filed under "table" or
        /// "table_joinedSource", in a nested dictionary keyed by that row's value of the key column
        /// that ExpandedScopes names for it. For example, two rows with entity key 5 whose joined
        /// key column holds 1 and 2 yield one entity whose nested dictionary has entries 1 and 2.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> DisjoinRows(Cyverex.ServiceManager.Storage.Contracts.SQL.Query query, IEnumerable<IDictionary<string, object>> rows)
        {
            var externalClasses = new Dictionary<object, IDictionary<string, object>>();
            foreach (var row in rows)
            {
                IDictionary<string, object> entityValue = null;
                // A missing column leaves key null, the same as a null value.
                if (row.TryGetValue(query.EntityKey, out var key) && key != null)
                {
                    externalClasses.TryGetValue(key, out entityValue);
                }
                var isNew = entityValue == null;
                if (isNew)
                {
                    entityValue = new Dictionary<string, object>();
                    // Rows without a usable key get a fresh Guid, so each becomes its own entity
                    // and is never merged.
                    externalClasses[key ?? Guid.NewGuid()] = entityValue;
                }
                foreach (var column in row)
                {
                    if (column.Value == null)
                    {
                        continue;
                    }
                    SqlColumnHelper.SplitColumnName(column.Key, out var table, out var col, out var joinedSource);
                    if (table == query.EntityScope)
                    {
                        if (isNew)
                        {
                            entityValue[column.Key] = column.Value;
                        }
                        continue;
                    }
                    var complexColumnName = joinedSource == null ? table : table + "_" + joinedSource;
                    // The nested dictionary is created even when no key column matches, so an
                    // expanded name can appear with no entries.
                    if (!entityValue.TryGetValue(complexColumnName, out var complexValue))
                    {
                        complexValue = new Dictionary<object, IDictionary<string, object>>();
                        entityValue[complexColumnName] = complexValue;
                    }
                    // Values are stored only when the name is in ExpandedScopes and the row's key
                    // for it is non-null; other columns are dropped.
                    if (query.ExpandedScopes.TryGetValue(complexColumnName, out var keyColumn) && row.TryGetValue(keyColumn, out var complexKey) && complexKey != null)
                    {
                        var complexClassDictionary = complexValue as Dictionary<object, IDictionary<string, object>>;
                        if (!complexClassDictionary.TryGetValue(complexKey, out var complexClass))
                        {
                            complexClass = new Dictionary<string, object>();
                            complexClassDictionary[complexKey] = complexClass;
                        }
                        complexClass[column.Key] = column.Value;
                    }
                }
            }
            return externalClasses.Values;
        }

        /// <summary>
        /// A null timeout falls back to CommandTimeout from the connection settings; any given
        /// value, including 0, is passed through as is.
        /// </summary>
        private int GetTimeout(int? timeout = null)
        {
            return timeout == null ? connectionFactory.GetSettings().CommandTimeout : timeout.Value;
        }

        private CancellationToken GetToken()
        {
            return CancellationToken.None;
        }
    }
}
