using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	using Cyverex.ServiceManager.Schema.Contracts;
	/// <summary>
	/// Shared interface for DNS client services.
	/// </summary>
	public interface IDnsClientService
	{
		/// <summary>
		/// Resolve name using custom DNS server.
		/// </summary>
		/// <param name="name">Specifies a target server URI.</param>
		/// <returns>IP address list.</returns>
		Task<IPAddress[]> ResolveAsync(string name);

		/// <summary>
		/// Resolves the name and returns only addresses of the requested type, as strings.
		/// </summary>
		Task<string[]> ResolveToAddressTypesAsync(string name, ipAddressType type);

		/// <summary>
		/// Resolves the host part of a UNC path to addresses.
		/// </summary>
		Task<string[]> ResolveUncUriAsync(string uri);
	}
}
