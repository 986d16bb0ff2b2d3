using System.Security.Claims;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.Authorization.Contracts;

/// <summary>
/// The principal the service runs its own requests as. It holds the "GuardianService" role, so a
/// request context built for it counts as a service request, and its account id is the service
/// root's well-known id.
/// </summary>
public static class ServicePrincipal
{
    public static readonly string Id = WellKnownId.ServiceRoot.ToString();

    public static readonly ClaimsPrincipal Instance = new ClaimsPrincipal(new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, Id),
        new Claim(ClaimTypes.Name, "GuardianService"),
        new Claim(ClaimTypes.Role, "GuardianService"),
    }, "Service"));
}
