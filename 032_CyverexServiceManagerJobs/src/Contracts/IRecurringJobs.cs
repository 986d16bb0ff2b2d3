using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager recurring jobs.
/// </summary>
public interface IRecurringJobs
{
		/// <summary>
		/// Creates or replaces the recurring job under the given id.
		/// </summary>
		void Update(string jobId, Expression<Func<Task>> entryPoint, schedule jobSchedule, rulePriority priority);
		void Trigger(string jobId);
		void Remove(string jobId);
}
