using System.Security.Claims;

namespace Cyverex.ServiceManager.Authorization.Contracts;

/// <summary>
/// The principal the service runs its own requests as. It holds the "GuardianService" role, so a
/// request context built for it counts as a service request, and its account id is the id of the
/// service root.
/// </summary>
public static class ServicePrincipal
{
    public static readonly string Id = "2206ceb1-a55b-481c-9e18-3b05268a0714";

    public static readonly ClaimsPrincipal Instance = new ClaimsPrincipal(new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, Id),
        new Claim(ClaimTypes.Name, "GuardianService"),
        new Claim(ClaimTypes.Role, "GuardianService"),
    }, "Service"));
}
