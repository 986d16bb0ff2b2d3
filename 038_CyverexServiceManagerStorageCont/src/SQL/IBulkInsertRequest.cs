/*
 * Values are added per row index, either by PropDefinition or by column name, and then
 * ExecuteAsync writes them to the named table and returns long values for the given id column,
 * with or without an ITransactionScope.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IBulkInsertRequest
{
  void AddParameter(int rowIdex, PropDefinition propDef, object value);

  void AddParameter(int rowIdex, string name, object value);

  Task<IEnumerable<long>> ExecuteAsync(string tableName, string idColumn, ITransactionScope scope);

  Task<IEnumerable<long>> ExecuteAsync(string tableName, string idColumn);
}
