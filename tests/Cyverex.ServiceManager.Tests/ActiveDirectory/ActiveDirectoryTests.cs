using System.Text;
using Cyverex.ServiceManager.ActiveDirectory;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;
using Cyverex.ServiceManager.ActiveDirectory.LdapFilter;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Xunit;

namespace Cyverex.ServiceManager.Tests.ActiveDirectory;

/// <summary>
/// AD jobs that need no domain controller: LDAP filters built from $filter, link value metadata, the GptTmpl.inf rewrite and a GPO setting conversion.
/// </summary>
public class ActiveDirectoryTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("ad").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // The LDAP filter the AD request executor sends for a $filter on users.
    private static string LdapFilter(string filter)
    {
        var model = new EdmModel();
        var user = new EdmEntityType("microsoft.ad", "user");
        user.AddKeys(user.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        user.AddStructuralProperty("sn", EdmPrimitiveTypeKind.String);
        user.AddStructuralProperty("givenName", EdmPrimitiveTypeKind.String);
        user.AddStructuralProperty("logonCount", EdmPrimitiveTypeKind.Int32);
        model.AddElement(user);
        var container = new EdmEntityContainer("microsoft.ad", "container");
        var users = container.AddEntitySet("users", user);
        model.AddElement(container);
        var clause = new ODataQueryOptionParser(model, user, users, new Dictionary<string, string> { ["$filter"] = filter }).ParseFilter();
        return new ODataNodeToLdapVisitor(LogManager.GetLogger(typeof(ActiveDirectoryTests))).TranslateNode(clause.Expression);
    }

    [Fact]
    public void LdapFilter_GroupedOrInsideAndIsWellFormed()
    {
        Assert.Equal("(&(sn=Smith)(|(givenName=Ann)(givenName=Bob)))",
            LdapFilter("sn eq 'Smith' and (givenName eq 'Ann' or givenName eq 'Bob')"));
    }

    [Fact]
    public void LdapFilter_StrictComparisonUsesInclusiveOperatorWithoutTheValue()
    {
        Assert.Equal("(&(logonCount>=5)(!(logonCount=5)))", LdapFilter("logonCount gt 5"));
    }

    private static string ValueMetadata(string deleted) =>
        "<DS_REPL_VALUE_META_DATA>\n<pszAttributeName>member</pszAttributeName>\n<pszObjectDn>CN=Ann,OU=Sales,DC=corp,DC=com</pszObjectDn>\n" +
        $"<ftimeDeleted>{deleted}</ftimeDeleted>\n<ftimeCreated>2024-03-05T14:07:09Z</ftimeCreated>\n<dwVersion>1</dwVersion>\n" +
        "<ftimeLastOriginatingChange>2024-03-05T14:07:09Z</ftimeLastOriginatingChange>\n<usnOriginatingChange>12345</usnOriginatingChange>\n" +
        "<pszLastOriginatingDsaDN>CN=NTDS Settings,CN=DC1,CN=Servers,CN=Site,CN=Sites,CN=Configuration,DC=corp,DC=com</pszLastOriginatingDsaDN>\n</DS_REPL_VALUE_META_DATA>";

    [Fact]
    public void LinkValueMetadata_OnlyARemovedValueIsDeleted()
    {
        using var provider = AdGraphServicesTests.Services();
        var parser = provider.GetRequiredService<IReplMetadata>();

        // A value still linked has a zero deletion time; a removed one has the time it was removed.
        var live = parser.ParseValueMetadata(ValueMetadata("1601-01-01T00:00:00Z"));
        var removed = parser.ParseValueMetadata(ValueMetadata("2024-04-01T10:00:00Z"));

        Assert.Equal(("CN=Ann,OU=Sales,DC=corp,DC=com", false), (live.value, live.deleted));
        Assert.True(removed.deleted);
    }

    [Fact]
    public async Task GpoRestore_SectionHeaderInOtherCaseIsNotWrittenTwice()
    {
        var source = Path.Combine(folder, "GptTmpl.inf");
        var target = Path.Combine(folder, "updated.inf");
        await File.WriteAllLinesAsync(source, new[]
        {
            "[Unicode]", "Unicode=yes",
            "[system access]", "MinimumPasswordLength = 7",
            "[Version]", "signature=\"$CHICAGO$\"", "Revision=1",
        }, Encoding.Unicode);

        using var provider = AdGraphServicesTests.Services();
        await provider.GetRequiredService<IGpoSecurityRestoreService>().RestoreGpoSettingsAsync(source, target,
            Array.Empty<gpoPolicySetting>(), Array.Empty<gpoPolicySetting>(),
            new[] { new gpoAccountPolicy { accountPolicyName = accountPolicyName.LockoutBadCount, type = accountPolicyType.AccountLockout, number = 5 } });

        Assert.Equal(new[]
        {
            "[Unicode]", "Unicode=yes",
            "[system access]", "MinimumPasswordLength = 7", "LockoutBadCount = 5",
            "[Version]", "signature=\"$CHICAGO$\"", "Revision=1",
        }, await File.ReadAllLinesAsync(target, Encoding.Unicode));
    }

    [Fact]
    public void CertificateRevocationSetting_WithoutValidityExtensionWritesOnlyTheSwitchCount()
    {
        var input = new Dictionary<string, object?> { ["PreferCRLsOverOCSP"] = true };

        var setting = (gpoCertificateSettingsRevocation)new CertificateSettingsRevocationConverter()
            .ConvertPolicySetting(input, FakeOf<IGpoSettingContext>.Create((m, a) => null));

        var registry = Assert.Single(setting.registrySettings);
        Assert.Equal((CertificateSettingsRevocationConverter.CryptnetCachedOcspSwitchToCrlCount, (int?)0), (registry.valueName, registry.number));
        Assert.Null(setting.validityPeriodExtension);
    }

    // A wireless policy of the GPO report as the reporting library gives it (its resource lookup: GpoReportingResources.cs).
    public class WLanReport
    {
        public WLanProfile[] Profiles { get; set; }
        public WLanFilter NetworkFilter { get; set; } = new();
    }

    public class WLanFilter
    {
        public bool DenyAllESSSpecified, DenyAllIBSSSpecified;
        public object AllowList, BlockList;
    }

    public class WLanProfile
    {
        public string Name = "Office", ConnectionType = "ESS";
        public bool AdHocTypeSpecified, ConnectionModeSpecified, AutoSwitchSpecified;
        public object[] SsidConfig = Array.Empty<object>();
        public WLanMsm Msm = new();
        public object Ihv;
    }

    public class WLanMsm
    {
        public WLanConnectivity Connectivity = new();
        public object Security;
    }

    public class WLanConnectivity
    {
        public string[] PhyType = { "g", "n" };
    }

    [Fact]
    public void WLanPolicySetting_ListsThePhyTypesOfAProfile()
    {
        var setting = (gpoWLanPolicy)new WLanPolicyConverter(LogManager.GetLogger(typeof(ActiveDirectoryTests)), null)
            .ConvertPolicySetting(new WLanReport { Profiles = new[] { new WLanProfile() } }, FakeOf<IGpoSettingContext>.Create((m, a) => null));

        Assert.Contains("\"Settings.Windows.Security.WLanSvc.MSM.phyTypes\": \"g, n\"", setting.profileList);
    }
}
