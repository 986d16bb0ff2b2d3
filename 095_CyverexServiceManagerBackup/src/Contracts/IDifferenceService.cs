/*
 * Declares one asynchronous operation that produces a diff action result from a job action context
 * and a diff configuration.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup.Contracts
{
    public interface IDifferenceService
    {
        Task<diffActionResult> CreateDiffAsync(IJobActionContext context, diffActionConfig config);
    }
}
