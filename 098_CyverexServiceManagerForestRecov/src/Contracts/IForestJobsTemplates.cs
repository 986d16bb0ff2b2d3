using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts
{
    /// <summary>
    /// Defines required resources for forest recovery identified by nature of resources they represent
    /// </summary>
    public interface IForestJobsTemplates
    {
        /// <summary>
        /// Create system resources
        /// 
        /// 1. Create new system plan for each of system types
        /// </summary>
        Task InitSystemJobsAsync();

        /// <summary>
        /// Create System Restore job
        /// </summary>
        /// <param name="method">A method to use for domain controller recovery</param>
        Task<job> CreateRestoreSystemJobAsync(controllerRecoveryMethod method);

        /// <summary>
        /// Create new forest recovery job reading basic configuration from system accounts and applying custom settings per forest or tenant
        /// </summary>
        /// <param name="forestName">Forest name or tenant GUID</param>
        Task<forestRecoveryJob> CreateForestJobAsync(string forestName);

        /// <summary>
        /// Create new standby forest recovery job reading basic configuration from system accounts and applying custom settings per forest or tenant
        /// </summary>
        /// <param name="forestName">Forest name or tenant GUID</param>
        Task<standbyForestRecoveryJob> CreateStandbyForestJobAsync(string forestName);

        /// <summary>
        /// Create the job to protect all domain controllers in a forest.
        /// </summary>
        /// <param name="jobName">Job name</param>
        /// <remarks>Job can be renamed if needed as names are not used functionally for made up job records.</remarks>
        Task<domainControllersBackupJob> CreateMasterBackupJobAsync(string jobName = null);

        /// <summary>
        /// Create forest recovery job and configure it for target controller recovery preferences
        /// </summary>
        Task<job> CreateMasterControllerRecoveryJobAsync();

        /// <summary>
        /// Create custom host backup job with protection plans assigned to it
        /// </summary>
        /// <param name="host">Managed host figuring as a source backup candiate for inclusion in protection job</param>
        /// <param name="storages">Backup storage locations as protection plans for host worflow</param>
        Task<job> CreateHostBackupJobAsync(managedHost host, softLink[] storages);

        /// <summary>
        /// Create deployment executor job
        /// </summary>
        /// <param name="update">
        /// Should update template output be updated to reflect new site object
        /// </param>
        Task<job> CreateDeployToAzureExecutorJobAsync(bool update = false);
    }
}
