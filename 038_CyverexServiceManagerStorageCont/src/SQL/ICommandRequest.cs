/*
 * Runs raw command text against a named target, with or without a transaction scope, and returns
 * an int.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface ICommandRequest
{
    Task<int> ExecuteAsync(string command, ITransactionScope scope, int? timeout, string targetName);

    Task<int> ExecuteAsync(string command, int? timeout, string targetName);
}
