/*
 * Controls jobs described by its Traits. It starts a job by id, with or without run parameters,
 * and checks whether a job is running. It maps a job id to its native ids and stops or updates a
 * whole job or a single instance.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts.Models;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobManager
    {
        IJobTraits Traits { get; }

        Task ExecuteJobAsync(string jobId);

        Task ExecuteJobAsync(string jobId, JobRunParams jobRunParams);

        bool IsJobRunning(string jobId);

        IEnumerable<string> GetNativeJobIds(string jobId);

        Task StopJobInstanceAsync(string jobInstanceId);

        Task StopJobAsync(string jobId);

        Task UpdateJobAsync(string jobId);
    }
}
