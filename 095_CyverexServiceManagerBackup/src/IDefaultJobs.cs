using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Exposes every operation asynchronously, so implementations may call remote services.
    /// </summary>
    public interface IDefaultJobs
    {
        /// <summary>
        ///     Get a list of jobs to create for this system.  If a job already exists
        ///     for the specified system, do not copy.
        /// </summary>
        /// <param name="system">A (Virtual/Physical) System.</param>
        Task<IEnumerable<job>> GetSystemTemplateJobsAsync(GraphObject system);

        /// <summary>
        ///     Find existing jobs of a particular type for the specified system
        /// </summary>
        /// <param name="system">The system.</param>
        /// <param name="serviceType">Enabled.</param>
        /// <returns>IEnumerable{GraphObject}.</returns>
        Task<IEnumerable<GraphObject>> FindExistingJobsAsync(GraphObject system, serviceType serviceType = serviceType.undefined);

        /// <summary>
        /// Returns the default backup action configuration that applies to the given object type on
        /// the given system. The type is an OData EDM entity type, so callers pass schema metadata
        /// rather than a type name.
        /// </summary>
        Task<backupActionConfig> GetDefaultActionAsync(GraphObject system, IEdmEntityType objectType);

        /// <summary>
        ///     Take a list of jobs and create them for a particular system
        /// </summary>
        /// <param name="system">The system.</param>
        /// <returns>Task.</returns>
        Task CreateSystemJobsAsync(GraphObject system);

        /// <summary>
        /// Turns off the job with the given identifier; the job stays in place.
        /// </summary>
        Task DisableJobAsync(string jobId);

        /// <summary>
        /// Turns the job with the given identifier back on.
        /// </summary>
        Task EnableJobAsync(string jobId);
    }
}
