/*
 * Runs a SQL command with Dapper and returns the affected row count, either on a freshly opened
 * connection or inside a caller's transaction scope. All paths meet in the private overload. It
 * wraps the call in a storage performance counter fed with the row count and turns any exception
 * into the error translator's exception. A missing timeout falls back to the connection settings'
 * CommandTimeout.
 */
using System.Data;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Dapper;

namespace Cyverex.ServiceManager.Storage.SQL;

public class CommandRequest : ICommandRequest
{
    private readonly IDatabaseConnectionService connectionFactory;
    private readonly IStorageErrorTranslator errorTranslator;
    private readonly IPerfCounterService perfCounterService;

    public CommandRequest(IPerfCounterService perfCounterService, IDatabaseConnectionService connectionFactory, IStorageErrorTranslator errorTranslator)
    {
        this.connectionFactory = connectionFactory;
        this.errorTranslator = errorTranslator;
        this.perfCounterService = perfCounterService;
    }

    public async Task<int> ExecuteAsync(string command, int? timeout, string targetName)
    {
        // This connection is owned here and disposed once the awaited command finishes.
        using var connection = await connectionFactory.OpenAsync();
        return await ExecuteAsync(command, connection, null, timeout, targetName);
    }

    public Task<int> ExecuteAsync(string command, ITransactionScope scope, int? timeout, string targetName)
    {
        if (scope != null)
        {
            // The scope's connection and transaction are reused and are not disposed here.
            return ExecuteAsync(command, scope.Connection, scope?.Transaction, timeout, targetName);
        }

        return ExecuteAsync(command, timeout, targetName);
    }

    private async Task<int> ExecuteAsync(string command, IDbConnection connection, IDbTransaction? transaction, int? timeout, string targetName)
    {
        try
        {
            using var counter = perfCounterService.CreateStorageCounter(targetName, requestType.operation);
            // For example, a null timeout with a settings CommandTimeout of 30 runs the command
            // with a 30-second limit.
            var realTimeout = timeout ?? connectionFactory.GetSettings().CommandTimeout;
            var affectedRows = await connection.ExecuteAsync(command, null, transaction: transaction, commandTimeout: realTimeout);
            counter.AddProcessedItems(affectedRows);
            return affectedRows;
        }
        catch (Exception ex)
        {
            throw errorTranslator.Translate(ex);
        }
    }
}
