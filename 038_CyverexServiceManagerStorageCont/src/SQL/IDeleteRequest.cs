/*
 * Deletes rows from a named table, filtered by one condition, a list of conditions or a raw
 * condition string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IDeleteRequest
{
    Task<int> ExecuteAsync(CommandCondition condition, string tableName, ITransactionScope scope);
    /// <summary>
    /// Only this single-condition overload runs without a transaction scope.
    /// </summary>
    Task<int> ExecuteAsync(CommandCondition condition, string tableName);

    Task<int> ExecuteAsync(IEnumerable<CommandCondition> conditions, string tableName, ITransactionScope scope);

    Task<int> ExecuteAsync(string condition, string tableName, ITransactionScope scope);
}
