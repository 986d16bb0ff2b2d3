using System.Security.Claims;
using Cyverex.ServiceManager.Authentication.Extensions;
using Microsoft.AspNetCore.Authentication;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Authorization;

/// <summary>
/// The external (Azure AD) sign-in as AccountController.Callback reads it: the identity built from the
/// external cookie's authentication result.
/// </summary>
public class ExternalLoginTests
{
    [Fact]
    public void ExternalSignIn_WithoutAnObjectIdClaim_GivesTheIdentityWithoutAnExternalIdClaim()
    {
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("preferred_username", "ann@contoso.example") }, "oidc"));
        var result = AuthenticateResult.Success(new AuthenticationTicket(principal, new AuthenticationProperties(), "idsrv.external"));

        var identity = result.AadIdentity();

        Assert.Equal("ann@contoso.example", identity.Username);
        Assert.Null(identity.ExternalId);
        Assert.DoesNotContain(identity.Claims, c => c.Type == "externalId");
    }
}
