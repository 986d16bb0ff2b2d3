/*
 * Hooks around creating a history record: PreCreateAsync must be implemented and returns a history
 * record from the incoming record, its changes and the entity, while PostCreateAsync defaults to
 * doing nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IRecordHandler
    {
        Task<historyRecord> PreCreateAsync(EntitySetState setState,
            historyRecord record,
            IEnumerable<GraphChange> changes,
            GraphObject entity);

        Task PostCreateAsync(EntitySetState setState,
            historyRecord record,
            IEnumerable<GraphChange> changes,
            GraphObject entity)
            => Task.CompletedTask;
    }
}
