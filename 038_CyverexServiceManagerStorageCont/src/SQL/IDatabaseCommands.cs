using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

/// <summary>
/// Entry point of the storage layer: it hands out the request wrappers and transaction scopes, and
/// runs raw commands against the database schema.
/// </summary>
public interface IDatabaseCommands
{
    /// <summary>
    /// The schema of the database.
    /// </summary>
    IDatabaseSchema Schema { get; }

    /// <summary>
    /// The scope comes wrapped in a scoped service, so the caller owns its lifetime and must
    /// dispose the wrapper when done. A null storage selects the default storage.
    /// </summary>
    Task<IScopedService<ITransactionScope>> CreateTransactionScopeAsync(string storage = null);


    /// <summary>
    /// Creates a compiled insertion statement.
    /// </summary>
    /// <returns>A compiled insert statement object.</returns>
    IInsertRequest CreateInsertRequest();

    /// <summary>
    /// Creates a bulk copy object for bulk copiing.
    /// </summary>
    /// <returns></returns>
    IBulkCopyRequest CreateCopyRequest();

    /// <summary>
    /// Creates a wrapper around an update statement.
    /// </summary>
    /// <returns>The update request object.</returns>
    IUpdateRequest CreateUpdateRequest();

    /// <summary>
    /// Creates the query request wrapper.
    /// </summary>
    /// <returns>The request.</returns>
    IQueryRequest CreateQueryRequest();

    /// <summary>
    /// Creates the delete request wrapper.
    /// </summary>
    /// <returns></returns>
    IDeleteRequest CreateDeleteRequest();

    /// <summary>
    /// Creates the command request wrapper.
    /// </summary>
    /// <returns></returns>
    ICommandRequest CreateCommandRequest();


    /// <summary>
    /// Queries the database for type T.
    /// </summary>
    /// <typeparam name="T">The return type.</typeparam>
    /// <param name="command">The expression tree to query evaluate.</param>
    /// <param name="storage">The storage to use.</param>
    /// <param name="timeout">The timeout to use.</param>
    /// <returns></returns>
    Task<IEnumerable<T>> QueryAsync<T>(Query command, string storage = null, int? timeout = null);

    /// <summary>
    /// Try executes a list of commands after locking target table.
    /// </summary>
    /// <param name="commands">The commands to execute.</param>
    /// <param name="scope">The scope to use.</param>
    /// <param name="timeout">The timeout to use.</param>
    /// <returns>An enumeration of the execution results.</returns>
    Task<IEnumerable<CommandExecutionResult>> TryExecuteAsync(IEnumerable<string> commands, ITransactionScope scope, int? timeout = 0);

    /// <summary>
    /// Executes a command in the provided transaction scope.
    /// </summary>
    /// <param name="command">The command to execute.</param>
    /// <param name="scope">The scope to use.</param>
    /// <param name="timeout">The timeout to use.</param>
    /// <returns></returns>
    Task<CommandExecutionResult> TryExecuteAsync(string command, ITransactionScope scope, int? timeout);

    /// <summary>
    /// Executes a single command.
    /// </summary>
    /// <param name="command">The command to execute.</param>
    /// <param name="scope">The transaction scope to use.</param>
    /// <param name="timeout">The timeout in seconds to use.</param>
    /// <returns></returns>
    Task<CommandExecutionResult> ExecuteCommandAsync(string command, ITransactionScope scope, int? timeout = 0);

    /// <summary>
    /// Unlike TryExecuteAsync, this overload takes no transaction scope, so the lock and the
    /// commands are not tied to a scope supplied by the caller.
    /// </summary>
    Task<IEnumerable<CommandExecutionResult>> ExecuteLockedCommandsAsync(IEnumerable<string> commands, int? timeout = 0);

    /// <summary>
    /// The returned string is the identifier of the created row, which is the value TryUpdateAsync
    /// expects as its id argument.
    /// </summary>
    Task<string> TryCreateAsync(GraphObject entity, string table);

    /// <summary>
    /// Updates the row in the table whose key equals id with the values carried by the entity.
    /// </summary>
    Task TryUpdateAsync(GraphObject entity, string table, string id);
}
