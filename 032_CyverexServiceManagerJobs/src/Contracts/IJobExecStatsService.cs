using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the executions statistics service.
/// </summary>
public interface IJobExecStatsService
{
		/// <summary>
		/// Job id and job type together identify whose statistics are read or written.
		/// </summary>
		Task<executionResultStats> GetSummaryAsync(string jobId, string jobType);
		/// <summary>
		/// Records one execution result against the statistics of the given job.
		/// </summary>
		Task ReportExecutionResultAsync(string jobId, string jobType, executionResult result);
		Task<executionResultStatsElement[]> GetStatsAsync(string jobId, string jobType);
}
