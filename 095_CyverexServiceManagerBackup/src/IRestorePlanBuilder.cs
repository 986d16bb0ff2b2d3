/*
 * Declares an asynchronous builder that turns restore plan options into a job.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using System.Threading.Tasks;


namespace Cyverex.ServiceManager.Backup
{
    public interface IRestorePlanBuilder
    {
        Task<job> BuildAsync(restorePlanOptions options);
    }
}
