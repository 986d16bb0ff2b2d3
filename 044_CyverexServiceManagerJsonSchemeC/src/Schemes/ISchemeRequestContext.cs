using System.Security.Claims;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

/// <summary>
/// Provides necessary information for the <see cref="IScheme" />.
/// </summary>
public interface ISchemeRequestContext
{
	/// <summary>
	/// The current user.
	/// </summary>
	ClaimsPrincipal User { get; }

	/// <summary>
	/// The associated application info.
	/// </summary>
	IWebApplicationInfo AppInfo { get; }

	/// <summary>
	/// If the request is for the administration UI.
	/// </summary>
	bool IsAdminUI { get; }

	/// <summary>
	/// Request path the scheme is built for.
	/// </summary>
	string Path { get; }

	/// <summary>
	/// Serializer to use when a scheme writes JSON.
	/// </summary>
	IJsonSerializer Serializer { get; }
}
