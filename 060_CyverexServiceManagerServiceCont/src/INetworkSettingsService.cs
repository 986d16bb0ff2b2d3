using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for network related settings.
	/// </summary>
	public interface INetworkSettingsService
	{
		/// <summary>
		/// Gets access to current network settings.
		/// </summary>
		networkSettings Settings { get; }
		/// <summary>
		/// Reconfigure network settings.
		/// </summary>
		Task ReconfigureAsync();
		/// <summary>
		/// Checks superior proxy server connectivity.
		/// </summary>
		/// <param name="proxySettings">Specifies a proxy settings config.</param>
		Task CheckProxyAsync(proxySettings proxySettings);
	}
}
