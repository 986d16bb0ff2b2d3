using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager job settings service.
/// </summary>
public interface IJobSettingsService
{
		Task<jobManagerSettings> GetAsync();
		/// <summary>
		/// Applies the given settings to the job manager.
		/// </summary>
		Task ReconfigureAsync(jobManagerSettings settings);
}
