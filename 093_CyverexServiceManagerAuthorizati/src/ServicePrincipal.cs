using System.Security.Claims;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.Authorization.Contracts;

/// <summary>
/// The principal the service runs its own requests as. Its account id is the service root's
/// well-known id, so <see cref="AccountExtension.GetAccountId"/> of <see cref="Instance"/> gives <see cref="Id"/>.
/// </summary>
public static class ServicePrincipal
{
    public static readonly string Id = WellKnownId.ServiceRoot.ToString();

    public static readonly ClaimsPrincipal Instance = new ClaimsPrincipal(new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, Id),
        new Claim(ClaimTypes.Name, "Service")
    }, "Service"));
}
