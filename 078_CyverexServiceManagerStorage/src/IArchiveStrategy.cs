/*
 * Contract that copies a table's rows matching conditions, optionally within a transaction scope,
 * and returns the Guids of the matching records.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage;

public interface IArchiveStrategy
{
    Task CopyAsync(string tableName, IEnumerable<CommandCondition> conditions, ITransactionScope scope = null);

    Task<IEnumerable<Guid>> GetTargetRecordIds(string tableName, IEnumerable<CommandCondition> conditions);
}
