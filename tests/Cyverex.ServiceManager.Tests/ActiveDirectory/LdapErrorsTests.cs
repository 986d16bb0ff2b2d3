using System.DirectoryServices.Protocols;
using System.Net;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Xunit;

namespace Cyverex.ServiceManager.Tests.ActiveDirectory;

public class LdapErrorsTests
{
    [Fact]
    public void LdapErrors_BecomeTheServiceExceptionsWithTheirStatus()
    {
        var down = Assert.IsType<LdapServerUnavailableException>(new LdapException(81, "The LDAP server is unavailable.", "dc1 down").Translate());
        Assert.Equal((HttpStatusCode.Gone, "81", "The LDAP server is unavailable.\r\ndc1 down"),
            (down.StatusCode, down.NativeCode, down.Details.Message));

        var timeout = Assert.IsType<LdapTimeoutException>(new LdapException(85, "The search timed out.").Translate());
        Assert.Equal((HttpStatusCode.RequestTimeout, "AD", "85"), (timeout.StatusCode, timeout.SourceType, timeout.NativeCode));

        var other = Assert.IsType<AdException>(new LdapException(49, "Invalid credentials").Translate());
        Assert.Equal("49", other.Details.Code);

        var plain = new InvalidOperationException("not a directory error");
        Assert.Same(plain, plain.Translate());
    }
}
