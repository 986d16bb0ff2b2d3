using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for service application manager.
	/// </summary>
	public interface IApplicationService
	{
		/// <summary>
		/// Starts a sync restart operation.
		/// </summary>
		/// <param name="mode">Specifies a target operation mode.</param>
		/// <param name="secondsDelay">Specifies a restart delay before restarting.</param>
		/// <param name="auxArguments">Specifies an auxilary command line arguments.</param>
		Task RestartAsync(ApplicationOperatingMode mode, int secondsDelay = 0, params keyValuePair[] auxArguments);
	}


}
