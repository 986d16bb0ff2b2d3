/*
 * Optional hooks run before last-state records are checked, created or updated; each defaults to a
 * completed task, so implementers override only the stages they need.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface ILastStateHandler
    {
        Task PreCheckAsync(LastStateWriteResult result, EntitySetState entitySetState)
            => Task.CompletedTask;

        Task PreCreateAsync(LastStateWriteResult result, EntitySetState entitySetState)
            => Task.CompletedTask;

        Task PreUpdateAsync(LastStateWriteResult result, EntitySetState entitySetState)
            => Task.CompletedTask;
    }
}
