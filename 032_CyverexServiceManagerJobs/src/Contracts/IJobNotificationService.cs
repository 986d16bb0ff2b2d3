/*
 * Declares hooks for lifecycle events: jobs are created, updated or deleted along with their EDM
 * entity type, instances are created or updated, and actions report messages and counters.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Microsoft.OData.Edm;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager job notification service.
/// </summary>
public interface IJobNotificationService
{
		Task OnJobCreateAsync(GraphObject job, IEdmEntityType jobType);
		Task OnJobUpdateAsync(GraphObject job, string jobId, IEdmEntityType jobType);
		Task OnJobDeleteAsync(string jobId, IEdmEntityType jobType);

		Task OnJobInstanceCreateAsync(GraphObject jobInstance);
		Task OnJobInstanceUpdateAsync(GraphObject jobInstance, string instanceId);

		/// <summary>
		/// Messages and counters are tied to the job instance graph object itself, not to an
		/// instance id.
		/// </summary>
		Task OnActionMessageAsync(GraphObject jobInstance, executionMessage message);
		Task OnActionCountersAsync(GraphObject jobInstance, statsCounter[] statsCounters);
}
