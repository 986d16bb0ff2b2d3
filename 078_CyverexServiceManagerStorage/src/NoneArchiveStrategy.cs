/*
 * Archive strategy that does nothing: copies finish at once without touching data, and no archived
 * ids are reported.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
namespace Cyverex.ServiceManager.Storage
{
    public class NoneArchiveStrategy : IArchiveStrategy
    {
        public Task CopyAsync(string tableName, IEnumerable<CommandCondition> conditions, ITransactionScope? scope = null)
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<Guid>> GetTargetRecordIds(string tableName, IEnumerable<CommandCondition> conditions)
        {
            // Returns an empty sequence, never null, so callers can enumerate it safely.
            return Task.FromResult(Enumerable.Empty<Guid>());
        }
    }
}
