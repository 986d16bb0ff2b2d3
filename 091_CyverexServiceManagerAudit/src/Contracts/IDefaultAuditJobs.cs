/*
 * Declares management of the default audit jobs tied to a system object: resolving its job
 * template and template id, finding an existing job, creating jobs, and enabling, disabling or
 * checking deletion conditions by job id.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IDefaultAuditJobs
    {
        string GetSystemJobTemplateId(GraphObject system);

        Task<job> GetSystemJobTemplateAsync(GraphObject system);

        Task<GraphObject> FindExistingJobAsync(GraphObject system);

        Task CheckDeleteConditionsAsync(string jobId);

        Task CreateSystemJobsAsync(GraphObject system);
        Task DisableJobAsync(string jobId);
        Task EnableJobAsync(string jobId);
    }
}
