/*
 * Hands out request objects from injected factories and runs raw SQL command strings, recording
 * each command's outcome as a CommandExecutionResult instead of letting it throw. Every command
 * string goes through the private ExecuteAsync, which wraps the call in the storage retry policy,
 * counts attempts and captures the final exception; ExecuteCommandAsync is the one path that
 * rethrows it. TryCreateAsync and TryUpdateAsync turn a GraphObject's key/value pairs into request
 * parameters, serializing nested graphs and lists, and log and swallow any failure.
 * ExecuteLockedCommandsAsync takes storage access first, then opens a transaction scope, runs the
 * batch and commits.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Dapper;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class DatabaseCommands : IDatabaseCommands
    {
        private readonly IFactory<ITransactionScope> scopeFactory;
        private readonly IFactory<IQueryRequest> queryFactory;
        private readonly IFactory<IInsertRequest> insertFactory;
        private readonly IFactory<IUpdateRequest> updateFactory;
        private readonly IFactory<IDeleteRequest> deleteFactory;
        private readonly IFactory<ICommandRequest> commandFactory;
        private readonly IFactory<IDatabaseSchema> databaseSchema;
        private readonly IFactory<IBulkCopyRequest> copyFactory;
        private readonly IStorageAccessor storageAccessor;
        private readonly IStorageErrorRetry storageRetry;
        private readonly IGraphSerializer serializer;
        private readonly ILog logger;
        /// <summary>
        /// Only stores the dependencies; nothing is resolved from the factories until a member asks
        /// for it.
        /// </summary>
        public DatabaseCommands(IFactory<IDatabaseSchema> databaseSchema, IFactory<ITransactionScope> scopeFactory, IFactory<IQueryRequest> queryFactory, IFactory<IInsertRequest> insertFactory, IFactory<IUpdateRequest> updateFactory, IFactory<IDeleteRequest> deleteFactory, IFactory<ICommandRequest> commandFactory, IFactory<IBulkCopyRequest> copyFactory, IStorageAccessor storageAccessor, IStorageErrorRetry storageRetry, IGraphSerializer serializer, ILog logger)
        {
            this.scopeFactory = scopeFactory;
            this.queryFactory = queryFactory;
            this.insertFactory = insertFactory;
            this.updateFactory = updateFactory;
            this.deleteFactory = deleteFactory;
            this.commandFactory = commandFactory;
            this.copyFactory = copyFactory;
            this.databaseSchema = databaseSchema;
            this.storageAccessor = storageAccessor;
            this.storageRetry = storageRetry;
            this.logger = logger;
            this.serializer = serializer;
        }
        /// <summary>
        /// Resolved from the factory on every access rather than cached in this class.
        /// </summary>
        public IDatabaseSchema Schema => databaseSchema.GetInstance();
        /// <summary>
        /// Begins the scope on the named storage before returning it; if the scope is not open
        /// afterwards, an error is logged but the scope is still returned, and the caller disposes
        /// the returned wrapper.
        /// </summary>
        public async Task<IScopedService<ITransactionScope>> CreateTransactionScopeAsync(string? storage = null)
        {
            var scope = scopeFactory.GetScoped();
            await scope.Instance.BeginAsync(storage);
            if (!scope.Instance.IsOpen) { 
                logger.Error($"Scope {scope.Instance.GetHashCode()} is already closed");
            }
            return scope;
        }
        public IInsertRequest CreateInsertRequest() => insertFactory.GetInstance();

        public IBulkCopyRequest CreateCopyRequest() => copyFactory.CreateInstance(); 
        public ICommandRequest CreateCommandRequest() => commandFactory.GetInstance();
        public IQueryRequest CreateQueryRequest() => queryFactory.GetInstance();
        public IUpdateRequest CreateUpdateRequest() => updateFactory.GetInstance();
        public IDeleteRequest CreateDeleteRequest() => deleteFactory.GetInstance();
        /// <summary>
        /// Each call runs on a newly obtained query request, passing the storage name and optional
        /// timeout straight through.
        /// </summary>
        public async Task<IEnumerable<T>> QueryAsync<T>(Query command, string? storage, int? timeout = null) => await CreateQueryRequest().QueryAsync<T>(command,storage, timeout);
        /// <summary>
        /// Null and empty strings are skipped, and the rest run one after another on one shared
        /// command request. A failing command does not stop later ones, because ExecuteAsync
        /// captures its exception, so ["a", "", "b"] yields two results in input order.
        /// </summary>
        public async Task<IEnumerable<CommandExecutionResult>> TryExecuteAsync(IEnumerable<string> commands, ITransactionScope scope, int? timeout)
        {
            var results = new List<CommandExecutionResult>();
            var request = CreateCommandRequest();
            foreach (var command in commands.Where(a => !string.IsNullOrEmpty(a)))
            {
                results.Add(await ExecuteAsync(request, command, scope, timeout));
            }
            return results;
        }

        public async Task<CommandExecutionResult> TryExecuteAsync(string command, ITransactionScope scope, int? timeout)
        {
            var request = CreateCommandRequest();
            return await ExecuteAsync(request, command , scope, timeout);
        }

        /// <summary>
        /// Same as the single-command TryExecuteAsync, except that an exception captured by
        /// ExecuteAsync is rethrown here, so a returned result has no Failure set.
        /// </summary>
        public async Task<CommandExecutionResult> ExecuteCommandAsync(string command, ITransactionScope scope, int? timeout)
        {
            var result = await ExecuteAsync(CreateCommandRequest(), command, scope, timeout);
            if (result.Failure != null) { throw result.Failure; }
            return result;
        }
        /// <summary>
        /// The storage access handle is taken before the transaction scope and released only after
        /// the scope is disposed. Failures are reported in the returned results rather than thrown,
        /// so Commit is reached once every command has been attempted.
        /// </summary>
        public async Task<IEnumerable<CommandExecutionResult>> ExecuteLockedCommandsAsync(IEnumerable<string> commands, int? timeout)
        {
            IEnumerable<CommandExecutionResult> result = null;
            using (await storageAccessor.AccessStorageAsync())
            {
                using (var scope = await CreateTransactionScopeAsync())
                {
                    result = await TryExecuteAsync(commands, scope.Instance, timeout);
                    scope.Instance.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the new row's id as text, or null when the insert throws, returns nothing, or
        /// returns no "id" entry.
        /// </summary>
        public async Task<string> TryCreateAsync(GraphObject entity, string table)
        {
            var request = CreateInsertRequest();
            foreach (var item in entity)
            {
                var obj = item.Value;
                // GraphObject values and lists are serialized into one value per column; byte[]
                // also implements IList, so it is excluded explicitly to keep binary data as raw
                // bytes. A List<string> is serialized, while a byte[] is passed through unchanged.
                if(obj is GraphObject || (obj is IList && !(obj is byte[]))) { 
                    obj = serializer.Serialize(obj);
                }
                request.AddParameter(item.Key, obj);
            }
            try
            {
                // Asks for the "id" column back, which is then read from the returned result by
                // name.
                var result = await request.ExecuteAsync(table, false, new[] { "id" });
                if (result != null && result.TryGetValue("id", out object value)) { 
                    return value?.ToString();
                }
            }
            catch (Exception ex) { 
                logger.Warn($"Failed to create an entity in {table}",ex); 
            }
            return null;
        }

        public async Task TryUpdateAsync(GraphObject entity, string table, string id)
        {
            // Parameters are built exactly as in TryCreateAsync, with the same serialization rule
            // for graphs and non-byte lists.
            var request = CreateUpdateRequest();
            foreach (var item in entity)
            {
                var obj = item.Value;
                if (obj is GraphObject || (obj is IList && !(obj is byte[])))
                {
                    obj = serializer.Serialize(obj);
                }
                request.AddParameter(item.Key, obj);
            }
            try
            {
                // The id is quoted as a SQL literal with single quotes doubled, so O'Brien becomes
                // 'O''Brien'; a null id concatenates to the empty literal ''.
                var condition = new SimpleCommandCondition { Key = "id", KeyValue = "'" + id?.Replace("'", "''") + "'" };
                await request.ExecuteAsync(new[] { condition }, table);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller gets no signal that the update did not
                // happen.
                logger.Warn($"Failed to update an entity in {table} {id}", ex);
            }
        }

        /// <summary>
        /// Never throws: the outcome, row count and timing are all carried in the returned result.
        /// </summary>
        private async Task<CommandExecutionResult> ExecuteAsync(ICommandRequest request, string command, ITransactionScope scope, int? timeout)
        {
            var now = DateTime.UtcNow;
            // StartTime and CompletionTime start equal; CompletionTime is overwritten on both the
            // success and the failure path.
            var cmdResult = new CommandExecutionResult { Command = command, StartTime = now, CompletionTime = now };
            try
            {
                await storageRetry.ExecuteAsync(async () =>
                {
                    // Incremented inside the retried delegate, so Attempts counts every try the
                    // retry policy makes, not just the last one.
                    cmdResult.Attempts++;
                    cmdResult.AffectedRows = await request.ExecuteAsync(command, scope, timeout, "Generic command");
                    logger.Info($"Command succeeded: {command} Affected rows: {cmdResult.AffectedRows}");
                });
                cmdResult.CompletionTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // The exception that escapes the retry policy is stored for the caller;
                // ExecuteCommandAsync rethrows it.
                cmdResult.Failure = ex;
                cmdResult.CompletionTime = DateTime.UtcNow;
                logger.Error($"Failed to execute the command: {command}", ex);
            }
            return cmdResult;
        }

    }
}
