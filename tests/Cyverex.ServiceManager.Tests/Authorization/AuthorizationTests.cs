using System.Security.Claims;
using System.Security.Principal;
using Cyverex.ServiceManager.Authentication.Extensions;
using Cyverex.ServiceManager.Authorization.Contracts;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Authorization;

public class AuthorizationTests
{
    [Fact]
    public void AccountId_IsTheNameIdentifierElseTheSubClaim()
    {
        var both = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", "s-1"), new Claim(ClaimTypes.NameIdentifier, "n-1") }, "Bearer"));
        var subOnly = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", "s-1") }, "Bearer"));

        Assert.Equal("n-1", both.GetAccountId());
        Assert.Equal("s-1", subOnly.GetAccountId());
        Assert.Null(new ClaimsPrincipal(new ClaimsIdentity()).GetAccountId());
        Assert.Null(new GenericPrincipal(new GenericIdentity("x"), null).GetAccountId());
    }

    [Fact]
    public void AccountNames_SplitNetbiosAndTellUpn()
    {
        Assert.Equal(("CORP", "alice"), @"CORP\alice".SplitNetbiosName());
        Assert.Equal(((string)null, "alice@corp.example"), "alice@corp.example".SplitNetbiosName());
        Assert.True("alice@corp.example".IsUpn());
        Assert.False("a@b@c".IsUpn());
        Assert.True(@"CORP\alice".IsNetbiosName());
        Assert.False(@"A\B\C".IsNetbiosName());
    }

    [Fact]
    public void ClassicClient_IsTheOutOfBandRedirectOnly()
    {
        Assert.True("/guardian/connect/authorize?client_id=csm.client&redirect_uri=urn:ietf:wg:oauth:2.0:oob".IsClassicAppClient());
        Assert.False("/guardian/connect/authorize?client_id=csm.client.web&redirect_uri=http://127.0.0.1/cb".IsClassicAppClient());
        Assert.False("/guardian/connect/authorize?redirect_uri=URN:IETF:WG:OAUTH:2.0:OOB".IsClassicAppClient());
        Assert.False("/guardian/connect/authorize".IsClassicAppClient());
    }
}
