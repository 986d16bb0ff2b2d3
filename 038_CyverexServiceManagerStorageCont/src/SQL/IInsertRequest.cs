/*
 * Combines the parameter methods of IParameterizedRequest with execution of an insert into a named
 * table.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IInsertRequest : IParameterizedRequest
{
    /// <summary>
    /// The caller states whether the table has triggers; resultProps names the values wanted back
    /// in the dictionary.
    /// </summary>
    Task<IDictionary<string, object>> ExecuteAsync(string tableName, ITransactionScope scope,
        bool tableWithTriggers,
        params string[] resultProps);

    Task<IDictionary<string, object>> ExecuteAsync(string tableName, bool tableWithTriggers,
        params string[] resultProps);

    /// <summary>
    /// These variants return an int in place of a dictionary of values.
    /// </summary>
    Task<int> ExecuteNoQueryAsync(string tableName);

    Task<int> ExecuteNoQueryAsync(string tableName,
        ITransactionScope scope);
}
