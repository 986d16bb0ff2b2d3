using Cyverex.ServiceManager.Office365.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;
/// <summary>
/// Token requests that use a scope; device code is a two-step flow.
/// </summary>
public interface IV2TokenProvider
{
	/// <summary>
	/// Acquire token from device code
	/// </summary>
	Task<AuthToken> DeviceCodeTokenAsync(string username, string deviceCode, string tenant, string clientId, string scope);

	/// <summary>
	/// Init the device code token request
	/// </summary>
	Task<DeviceCode> BeginDeviceCodeAsync(string username, string tenantName, string clientId, string scope);
}
