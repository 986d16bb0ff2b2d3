using System.Text;
using Cyverex.ServiceManager.ActiveDirectory;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using MsGpo.Reporting.Extensions.Registry;
using Xunit;

namespace Cyverex.ServiceManager.Tests.ActiveDirectory;

/// <summary>
/// The AD module as Startup registers it (AddAdGraphServices): the jobs that need no domain controller.
/// </summary>
public class AdGraphServicesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("ad").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // The collaborators that reach a domain controller (domain manager, security descriptors) and the
    // provider module's serializer are left empty: the jobs below do not call them.
    internal static ServiceProvider Services() =>
        new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(AdGraphServicesTests)))
            .AddAdGraphServices(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["ADSettings:PreferredDC"] = "127.0.0.1" })
                .Build())
            .AddSingleton<IAdDomainManager>(_ => null!)
            .AddSingleton<ISecurityDescriptorConverter>(_ => null!)
            .AddSingleton<IJsonSerializer>(_ => null!)
            .BuildServiceProvider();

    [Fact]
    public void Registration_BindsTheSettingsAndRegistersProviderPoliciesAndInitTasks()
    {
        var services = new ServiceCollection();
        services.AddAdGraphServices(new ConfigurationBuilder().Build());
        Assert.Contains(services, d => d.ServiceType == typeof(Cyverex.ServiceManager.Provider.Contracts.IGraphProvider));
        Assert.Equal(25, services.Count(d => d.ServiceType == typeof(Cyverex.ServiceManager.Policy.Contracts.Policy)));
        Assert.Equal(2, services.Count(d => d.ServiceType == typeof(Cyverex.ServiceManager.Service.Contracts.IInitializationTask)));

        using var provider = Services();
        Assert.Equal("127.0.0.1", provider.GetRequiredService<IOptions<ADSettings>>().Value.PreferredDC);
    }

    [Fact]
    public void DistinguishedNames_MoveUnderANewParentKeepingEscapedCommas()
    {
        using var provider = Services();
        var parser = provider.GetRequiredService<IDistinguishedNameParser>();
        const string dn = @"CN=Smith\, Ann,OU=Sales,DC=corp,DC=com";

        Assert.Equal((@"CN=Smith\, Ann", "OU=Sales,DC=corp,DC=com", "corp.com/Sales"),
            (parser.GetRDN(dn), parser.GetParent(dn), parser.GetObjectLocation(dn)));
        Assert.Equal(@"CN=Smith\, Ann,OU=HR,DC=corp,DC=com", parser.ChangeParent(dn, "OU=HR,DC=corp,DC=com"));
    }

    // The parsed options of a read of msAd/users('u1'), set up by hand from the parsed URI rather than by the provider module's QueryOptions.
    private sealed class UserRead : Cyverex.ServiceManager.Provider.Contracts.Query.IQueryOptions
    {
        public UserRead()
        {
            var model = new EdmModel();
            var user = new EdmEntityType("microsoft.ad", "user");
            user.AddKeys(user.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
            user.AddStructuralProperty("userAccountControl", EdmPrimitiveTypeKind.Int32);
            var root = new EdmEntityType("microsoft.ad", "msAdRoot");
            root.AddKeys(root.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
            root.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "users", Target = user, TargetMultiplicity = EdmMultiplicity.Many, ContainsTarget = true });
            model.AddElements(new IEdmSchemaElement[] { user, root });
            var container = new EdmEntityContainer("microsoft.ad", "container");
            container.AddSingleton("msAd", root);
            model.AddElement(container);
            var uri = new ODataUriParser(model, new Uri("msAd/users('u1')", UriKind.Relative)).ParseUri();
            Path = new Cyverex.ServiceManager.Provider.Query.RequestPath(uri.Path);
            Attributes = new Cyverex.ServiceManager.Provider.Query.QueryAttributes(uri.SelectAndExpand, user);
        }

        public IEdmEntityType EntityType => Path.EntityType;
        public int Skip { get; set; }
        public int Top { get; set; }
        public Cyverex.ServiceManager.Provider.Contracts.Query.IQueryOrder Order { get; set; } = null!;
        public Cyverex.ServiceManager.Provider.Contracts.Query.IQueryApply Apply { get; set; } = null!;
        public Cyverex.ServiceManager.Provider.Contracts.Query.IQueryFilter Filter { get; set; } = null!;
        public Cyverex.ServiceManager.Provider.Contracts.Query.IQueryAttributes Attributes { get; set; }
        public Cyverex.ServiceManager.Provider.Contracts.Query.IRequestPath Path { get; set; }
        public string SkipToken { get; set; } = null!;
        public string DeltaToken { get; set; } = null!;
        public bool IsDelta => false;
        public IEnumerable<Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption> Build() => throw new NotSupportedException();
        public IEnumerable<GraphObject> ApplyToGraph(IEnumerable<GraphObject> entities) => throw new NotSupportedException();
        public IEnumerable<T> ApplyTo<T>(IEnumerable<T> entities) where T : class => throw new NotSupportedException();
    }

    [Fact]
    public async Task AccountControl_FlagsAreReadFromUserAccountControl()
    {
        var policy = new Cyverex.ServiceManager.ActiveDirectory.Policies.AccountControlPolicy(LogManager.GetLogger(typeof(AdGraphServicesTests)), null!, null!);
        var request = new Cyverex.ServiceManager.Provider.Contracts.Requests.GetEntityRequest(new UserRead());
        var user = new GraphObject();
        user.Set("userAccountControl", 0x10202); // disabled, normal account, password never expires
        request.SetResult(user);

        await policy.PostGetAsync(request);

        Assert.Equal((false, true, true, false), (user.Get<bool>("accountEnabled", true), user.Get<bool>("va_normalAccount", false),
            user.Get<bool>("va_passwordNeverExpires", false), user.Get<bool>("va_smartcardRequired", true)));
    }

    private static byte[] Utf16(string text) => Encoding.Unicode.GetBytes(text + "\0");

    // One registry.pol record: [key;value;type;size;data]
    private static void Record(Stream stream, string key, string valueName, int type, byte[] data)
    {
        foreach (var part in new[] { Encoding.Unicode.GetBytes("["), Utf16(key), Encoding.Unicode.GetBytes(";"), Utf16(valueName),
                     Encoding.Unicode.GetBytes(";"), BitConverter.GetBytes(type), Encoding.Unicode.GetBytes(";"),
                     BitConverter.GetBytes(data.Length), Encoding.Unicode.GetBytes(";"), data, Encoding.Unicode.GetBytes("]") })
            stream.Write(part, 0, part.Length);
    }

    [Fact]
    public void GpoReport_RegistryPolBecomesRegistrySettingEntities()
    {
        var path = Path.Combine(folder, "Registry.pol");
        using (var file = File.Create(path))
        {
            file.Write(new byte[] { 0x50, 0x52, 0x65, 0x67, 1, 0, 0, 0 });
            Record(file, @"Software\Policies\Test", "Enabled", 4, BitConverter.GetBytes(0xFFFFFFFFu));
            Record(file, @"Software\Policies\Test", "Banner", 1, Utf16("Hello"));
            Record(file, @"Software\Policies\Test", "Servers", 7, Utf16("a\0b\0"));
            Record(file, @"Software\Policies\Test", "**del.Old", 1, Array.Empty<byte>());
        }

        using var provider = Services();
        var settings = provider.GetRequiredService<IGpoSettingsConverter>()
            .ConvertFromGpoReport(new RegistryValues(path), "domain-1").Cast<gpoRegistrySetting>().ToArray();

        Assert.Equal(4, settings.Length);
        Assert.Equal((@"HKCU\Software\Policies\Test\Enabled", "Enabled", (regType?)regType.Number, (int?)-1),
            (settings[0].name, settings[0].valueName, settings[0].regType, settings[0].number));
        Assert.Equal(((regType?)regType.String, "Hello"), (settings[1].regType, settings[1].stringValue));
        Assert.Equal(new[] { "a", "b" }, settings[2].multiString);
        Assert.Equal((@"HKCU\Software\Policies\Test", "**del.Old"), (settings[3].keyPath, settings[3].command));
    }

    // A dnsRecord attribute value: DataLength, Type, Version, Rank, Flags, Serial, TTL (big-endian), Reserved, TimeStamp, Data.
    private static byte[] DnsRecord(ushort type, uint ttl, uint hours, byte[] data) =>
        BitConverter.GetBytes((ushort)data.Length).Concat(BitConverter.GetBytes(type)).Concat(new byte[] { 5, 0xF0, 0, 0 })
            .Concat(BitConverter.GetBytes(1u)).Concat(BitConverter.GetBytes(ttl).Reverse()).Concat(new byte[4])
            .Concat(BitConverter.GetBytes(hours)).Concat(data).ToArray();

    [Fact]
    public void DnsRecords_AreReadFromTheirDirectoryBytes()
    {
        using var provider = Services();
        var converter = provider.GetRequiredService<IDnsRecordConverter>();

        var a = Assert.IsType<dnsRecordA>(converter.ConvertDnsRecord(DnsRecord(1, 3600, 24, new byte[] { 10, 0, 0, 5 })));
        Assert.Equal(("10.0.0.5", dnsRecordType.A, (TimeSpan?)TimeSpan.FromHours(1), (DateTime?)new DateTime(1601, 1, 2)),
            (a.ipAddress, a.type, a.timeToLive, a.timeStamp));

        // A static record (no TTL, no time stamp) of a type without its own model keeps its raw data.
        var other = Assert.IsType<dnsRecordDefault>(converter.ConvertDnsRecord(DnsRecord(99, 0, 0, new byte[] { 1, 2 })));
        Assert.Equal(new byte[] { 1, 2 }, other.data);
        Assert.Equal(((TimeSpan?)null, (DateTime?)null), (other.timeToLive, other.timeStamp));
    }

    private static gpoAccountPolicy Account(accountPolicyName name, accountPolicyType type, int value) =>
        new() { accountPolicyName = name, type = type, number = value };

    [Fact]
    public async Task GpoRestore_RewritesAccountPoliciesInGptTmplInf()
    {
        var source = Path.Combine(folder, "GptTmpl.inf");
        var target = Path.Combine(folder, "updated.inf");
        await File.WriteAllLinesAsync(source, new[]
        {
            "[Unicode]", "Unicode=yes",
            "[System Access]", "MinimumPasswordAge = 1", "MinimumPasswordLength = 7",
            "[Kerberos Policy]", "MaxTicketAge = 10",
            "[Version]", "signature=\"$CHICAGO$\"", "Revision=1",
        }, Encoding.Unicode);

        using var provider = Services();
        var restore = provider.GetRequiredService<IGpoSecurityRestoreService>();
        var changed = await restore.RestoreGpoSettingsAsync(source, target,
            new[] { Account(accountPolicyName.MinimumPasswordAge, accountPolicyType.Password, 1) },
            new[] { Account(accountPolicyName.MinimumPasswordLength, accountPolicyType.Password, 12), Account(accountPolicyName.MaxTicketAge, accountPolicyType.Kerberos, 8) },
            new[] { Account(accountPolicyName.LockoutBadCount, accountPolicyType.AccountLockout, 5) });

        Assert.True(changed);
        // Kerberos settings go to their own section only; new lines close the section they belong to.
        Assert.Equal(new[]
        {
            "[Unicode]", "Unicode=yes",
            "[System Access]", "MinimumPasswordLength = 12", "LockoutBadCount = 5",
            "[Kerberos Policy]", "MaxTicketAge = 8",
            "[Version]", "signature=\"$CHICAGO$\"", "Revision=1",
        }, await File.ReadAllLinesAsync(target, Encoding.Unicode));
    }
}
