using Cyverex.ServiceManager.ActiveDirectory.LdapFilter;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Xunit;

namespace Cyverex.ServiceManager.Tests.ActiveDirectory;

/// <summary>
/// Distinguished names, GUIDs and SIDs as the AD module builds them for LDAP.
/// </summary>
public class DirectoryNamesTests
{
    [Fact]
    public void DistinguishedNames_AreBuiltAndWalkedUp()
    {
        Assert.Equal("DC=corp,DC=example,DC=com", AdUtils.GetDomainDnFromDnsName("corp.example.com"));
        Assert.Equal("OU=Sales,DC=corp,DC=com", "CN=Ann,OU=Sales,DC=corp,DC=com".GetParentDN());
        Assert.Equal(string.Empty, "DC=corp,DC=com".GetParentDN());
        Assert.Equal("DC=corp,DC=com", AdUtils.GetDomainDnFromDn("CN=Ann,OU=Sales,DC=corp,DC=com"));
        Assert.Null(AdUtils.GetDomainDnFromDn("CN=Schema,CN=Configuration"));
    }

    [Fact]
    public void ObjectLocation_IsTheDnsNameAndContainerPath()
    {
        var location = AdUtils.GetObjectLocation("CN=Ann,OU=Sales,DC=corp,DC=com");
        Assert.Equal(("corp.com/Sales", false), (location.Location, location.Self));

        var root = AdUtils.GetObjectLocation("DC=corp,DC=com");
        Assert.Equal(("corp.com", true), (root.Location, root.Self));
    }

    [Fact]
    public void GuidsSidsAndNames_AreEscapedForLdapFilters()
    {
        var guid = new Guid("01020304-0506-0708-090a-0b0c0d0e0f10");
        // objectGuid is stored in the GUID's own byte order, so the first three groups are reversed.
        Assert.Equal(@"(objectGuid=\04\03\02\01\06\05\08\07\09\0a\0b\0c\0d\0e\0f\10)", LdapFilterUtils.GetObjectGuidFilter(guid));

        // S-1-5-21-1-2-3-500 in binary form (SecurityIdentifier itself is Windows-only).
        var sidBytes = new byte[] { 1, 5, 0, 0, 0, 0, 0, 5, 0x15, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0, 0xF4, 1, 0, 0 };
        Assert.Equal(@"(objectSid=\01\05\00\00\00\00\00\05\15\00\00\00\01\00\00\00\02\00\00\00\03\00\00\00\F4\01\00\00)",
            LdapFilterUtils.GetObjectSidFilter(sidBytes));

        Assert.Equal(@"(distinguishedName=CN=a\28b\29\2a\5c,DC=corp)", LdapFilterUtils.GetObjectDnFilter(@"CN=a(b)*\,DC=corp"));
    }
}
