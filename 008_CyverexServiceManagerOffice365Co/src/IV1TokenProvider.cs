using Cyverex.ServiceManager.Office365.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

/// <summary>
/// Token requests that name a resource rather than a scope.
/// </summary>
public interface IV1TokenProvider
{
	/// <summary>
	/// Acquires token from username and password
	/// </summary>
	Task<AuthToken> PasswordAsync(string username, string password, string tenant, string clientId,
		string resource);

	/// <summary>
	/// Acquire token from authorization code
	/// </summary>
	Task<AuthToken> AuthorizationCodeAsync(string username, string authorizationCode, string tenant,
		string redirectUri, string clientId, string resource);

	/// <summary>
	/// Acquire token from refresh token
	/// </summary>
	Task<AuthToken> RefreshTokenAsync(string username, string refreshToken, string tenant, string clientId, string resource);
}
