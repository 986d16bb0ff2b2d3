using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Graph;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using ITokenService = Cyverex.ServiceManager.Office365.Contracts.ITokenService;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// Entra requests through the dispatcher to MsGraphProvider as AddMsGraphServices registers it, out to
/// Microsoft Graph at the address the GraphSettings give: a listener on 127.0.0.1 that also serves the
/// Graph $metadata the module reads its native model from.
/// </summary>
public sealed class MsGraphProviderTests : IDisposable
{
    private const string Metadata =
        "<edmx:Edmx Version=\"4.0\" xmlns:edmx=\"http://docs.oasis-open.org/odata/ns/edmx\"><edmx:DataServices>" +
        "<Schema Namespace=\"microsoft.graph\" xmlns=\"http://docs.oasis-open.org/odata/ns/edm\">" +
        "<EntityType Name=\"directoryObject\"><Key><PropertyRef Name=\"id\"/></Key><Property Name=\"id\" Type=\"Edm.String\" Nullable=\"false\"/></EntityType>" +
        "<EntityType Name=\"user\" BaseType=\"microsoft.graph.directoryObject\"><Property Name=\"displayName\" Type=\"Edm.String\"/></EntityType>" +
        "<EntityType Name=\"directory\"><Key><PropertyRef Name=\"id\"/></Key><Property Name=\"id\" Type=\"Edm.String\" Nullable=\"false\"/>" +
        "<NavigationProperty Name=\"deletedItems\" Type=\"Collection(microsoft.graph.directoryObject)\" ContainsTarget=\"true\"/></EntityType>" +
        "<EntityContainer Name=\"GraphService\"><EntitySet Name=\"users\" EntityType=\"microsoft.graph.user\"/>" +
        "<Singleton Name=\"directory\" Type=\"microsoft.graph.directory\"/></EntityContainer></Schema></edmx:DataServices></edmx:Edmx>";

    private readonly LocalGraphHost host = new();
    private readonly ServiceProvider services;

    public MsGraphProviderTests()
    {
        host.Answer = (method, pathAndQuery) => (method, pathAndQuery.Split('?')[0]) switch
        {
            ("GET", "/v1.0/$metadata") => (200, Metadata),
            ("GET", "/v1.0/users") => (200, "{\"value\":[{\"id\":\"u-1\",\"displayName\":\"Ada\"},{\"id\":\"u-2\",\"displayName\":\"Alan\"}]}"),
            ("POST", "/v1.0/users") => (201, "{\"id\":\"u-3\",\"displayName\":\"Ann Lee\"}"),
            _ => (404, "{\"error\":{\"code\":\"Request_ResourceNotFound\",\"message\":\"not here\"}}"),
        };
        var baseUrl = host.BaseUrl;

        // the real call counter (an empty fake gives none), and a token per tenant in place of the sign-in
        services = MsGraphServices.Build(s => s
                .AddSingleton<Cyverex.ServiceManager.Statistics.Contracts.Services.IPerfCounterService, Cyverex.ServiceManager.Statistics.PerfCounterService>()
                .AddSingleton(FakeOf<ITokenService>.Create((m, a) => Task.FromResult(new AuthToken { AccessToken = "token-for-" + a[0] }))),
            new Dictionary<string, string>
            {
                ["GraphSettings:Endpoints:MsGraph:ApiUrl"] = baseUrl + "v1.0",
                ["GraphSettings:Endpoints:MsGraph:ClientId"] = "app-1",
                ["GraphSettings:Endpoints:MsGraph:Resource"] = baseUrl,
                ["ManagementApplication:AppId"] = "app-1",
            });
        var entra = new EntraModel(services);
        entra.Contain(entra.Tenant, "users", entra.Type("user", "displayName", "va_note"));
        // the types the module's entity translators handle
        foreach (var type in new[] { "unifiedRoleDefinition", "domain", "domainDnsRecord" })
            entra.Type(type);
    }

    public void Dispose()
    {
        services.Dispose();
        host.Dispose();
    }

    [Fact]
    public async Task UserList_AndUserCreate_GoToGraphAtTheConfiguredAddress_AndComeBackAsEntities()
    {
        var dispatcher = services.GetRequiredService<IRequestDispatcher>();
        var factory = services.GetRequiredService<IQueryFactory>();

        var search = new SearchRequest(factory.CreateOptions("msGraph/tenants('t1')/users", new QueryOption[]
        {
            new FilterOption("startswith(displayName,'A')"), new SelectOption("id", "displayName", "va_note"),
        }));
        await dispatcher.SearchAsync(search);
        var users = new List<GraphObject>();
        for (var items = search.GetResponse()!.Items; await items.MoveNextAsync();)
            users.Add(items.Current);

        var item = new GraphObject();
        item.Set("displayName", "Ann Lee");
        var create = new CreateRequest(factory.CreatePath("msGraph/tenants('t1')/users"), item);
        await dispatcher.CreateAsync(create);

        Assert.Equal(new[] { ("u-1", "Ada"), ("u-2", "Alan") }, users.Select(u => (u.Get<string>("id"), u.Get<string>("displayName"))));
        Assert.Equal(("u-3", "Ann Lee"), (create.GetResponse().Item.Get<string>("id"), create.GetResponse().Item.Get<string>("displayName")));
        var calls = host.Received.Where(r => !r.PathAndQuery.EndsWith("$metadata")).ToArray();
        Assert.Equal(2, calls.Length);
        // the select keeps only what Graph's own user type has; the service's va_ property stays home
        var query = calls[0].PathAndQuery.Split('?', '&');
        Assert.Equal(("GET", "/v1.0/users", "Bearer token-for-t1"), (calls[0].Method, query[0], calls[0].Authorization));
        Assert.Equal(new[] { "$filter=startswith(displayName,'A')", "$select=id,displayName" }, query.Skip(1).Order());
        Assert.Equal(("POST", "/v1.0/users", "Bearer token-for-t1"), (calls[1].Method, calls[1].PathAndQuery, calls[1].Authorization));
        Assert.Equal("Ann Lee", (string)JObject.Parse(calls[1].Body)["displayName"]);
    }

    [Fact]
    public async Task UserList_WhoseOptionsBuildToNothing_GoesToGraphWithoutOptions()
    {
        var options = services.GetRequiredService<IQueryFactory>().CreateOptions("msGraph/tenants('t1')/users", Array.Empty<QueryOption>());
        var search = new SearchRequest(FakeOf<IQueryOptions>.Create((m, a) => m.Name == nameof(IQueryOptions.Build) ? null : m.Invoke(options, a)));

        await services.GetServices<IGraphProvider>().OfType<MsGraphProvider>().Single().SearchAsync(search);

        var users = new List<GraphObject>();
        for (var items = search.GetResponse()!.Items; await items.MoveNextAsync();)
            users.Add(items.Current);
        Assert.Equal(new[] { "u-1", "u-2" }, users.Select(u => u.Get<string>("id")));
        Assert.Equal("/v1.0/users", host.Received.Single(r => !r.PathAndQuery.EndsWith("$metadata")).PathAndQuery);
    }
}
