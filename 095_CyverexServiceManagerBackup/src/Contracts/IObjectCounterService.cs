/*
 * Reports progress per entity set within a job, and updates counts for a batch of entity sets.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Jobs.Contracts;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IObjectCounterService
{
    Task ProgressAsync(IJobActionContext context, EntitySetState setState);

    Task UpdateAsync(IEnumerable<EntitySetState> entitySets);
}
