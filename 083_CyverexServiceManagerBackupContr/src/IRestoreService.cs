/*
 * Contract for restoring items within a job action, driven by restore parameters and returning a
 * common action result.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IRestoreService
{
    Task<commonActionResult> RestoreItemsAsync(IJobActionContext context, RestoreActionParameters parameters);
}
