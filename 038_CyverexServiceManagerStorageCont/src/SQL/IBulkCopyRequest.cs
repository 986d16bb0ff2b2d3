/*
 * Contract for building rows one at a time and writing them to a table within a transaction scope.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IBulkCopyRequest
{
    int AddRow();

    void SetValue(PropDefinition propDef, object value);

    void SetValue(string name, object value);

    /// <summary>
    /// The target table is given only here, not when rows are added or values are set.
    /// </summary>
    Task ExecuteAsync(string tableName, ITransactionScope scope);
}
