using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Office365;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;

using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using Xunit;
using QueryOption = Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption;

namespace Cyverex.ServiceManager.Tests.Graph;

/// <summary>
/// The Graph client as the msGraph module builds it (client factory, service endpoints, request caller,
/// serializer): its requests go to a listener on 127.0.0.1 that stands where Microsoft Graph would.
/// </summary>
public sealed class GraphClientTests : IDisposable
{
    private readonly LocalGraphHost host = new();

    public void Dispose() => host.Dispose();

    private IGraphClient Client()
    {
        var settings = new GraphSettings
        {
            Endpoints = new Dictionary<string, GraphEndpoint>
            {
                ["MsGraph"] = new GraphEndpoint
                {
                    ApiUrl = host.BaseUrl + "v1.0", ClientId = "app-1", Resource = host.BaseUrl, ServiceType = serviceType.azureAD
                }
            }
        };
        var provider = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(GraphClientTests)))
            .AddInjectionServices()
            .AddSingleton(Microsoft.Extensions.Options.Options.Create(settings))
            .AddSingleton(Microsoft.Extensions.Options.Options.Create(new ManagementApplication { AppId = "app-1" }))
            .AddSingleton<IServiceEndpoints, ServiceEndpoints>()
            .AddSingleton<IGraphClientFactory, GraphClientFactory>()
            .AddSingleton<IGraphRetryHandler, GraphRetryHandler>()
            .AddSingleton<IGraphRequestCaller, GraphRequestCaller>()
            .AddSingleton<IGraphErrorTranslator, GraphErrorTranslator>()
            .AddSingleton<ISerializer, GraphSerializer>()
            .AddSingleton<ITokenService, FixedTokens>()
            .AddSingleton<IPerfCounterService, Cyverex.ServiceManager.Statistics.PerfCounterService>()
            .AddSingleton<IPerfCounterSettingsService, CountersOff>()
            .AddSingleton<Cyverex.ServiceManager.Provider.Contracts.IRequestService>(_ => null!)
            .AddSingleton<IExecutionContextService, NoContext>()
            .AddSingleton<IV1TokenProvider>(_ => null!)
            .AddSingleton<Cyverex.ServiceManager.Provider.Contracts.Serialization.IJsonGraphConverter>(_ => null!)
            .AddSingleton<IHttpClientSettings>(_ => null!)
            .BuildServiceProvider();
        var endpoints = provider.GetRequiredService<IServiceEndpoints>();
        return provider.GetRequiredService<IGraphClientFactory>()
            .GetClientAsync("tenant-1", endpoints.GetServiceEndpoint("MsGraph"), serviceType.azureAD).Result;
    }

    [Fact]
    public async Task UserList_WithFilterAndSelect_IsReadIntoEntities()
    {
        host.Answer = (_, _) => (200, "{\"@odata.context\":\"users\",\"value\":[" +
                            "{\"id\":\"u-1\",\"displayName\":\"Ada\",\"accountEnabled\":true}," +
                            "{\"id\":\"u-2\",\"displayName\":\"Alan\",\"accountEnabled\":false}]}");

        var page = await Client().GetEntitiesAsync<GraphObject>("users",
            new QueryOption[] { new FilterOption("startswith(displayName,'A')"), new SelectOption(new[] { "id", "displayName", "accountEnabled" }) });

        Assert.Equal(new[] { "u-1", "u-2" }, page.Values.Select(u => u.Get<string>("id")));
        Assert.Equal("Alan", page.Values[1].Get<string>("displayName"));
        Assert.False(page.Values[1].Get<bool>("accountEnabled"));
        var (_, pathAndQuery, authorization, _) = Assert.Single(host.Received);
        Assert.StartsWith("/v1.0/users?", pathAndQuery);
        Assert.Contains("$filter=startswith(displayName,'A')", pathAndQuery);
        Assert.Contains("$select=id,displayName,accountEnabled", pathAndQuery);
        Assert.Equal("Bearer token-for-tenant-1", authorization);
    }

    [Fact]
    public async Task GroupMembers_AreReadWithTheirTypes_AndAFailedAnswerIsTranslated()
    {
        host.Answer = (_, path) => path.StartsWith("/v1.0/groups/g-1/members")
            ? (200, "{\"value\":[{\"@odata.type\":\"#microsoft.graph.user\",\"id\":\"u-1\"}," +
                    "{\"@odata.type\":\"#microsoft.graph.group\",\"id\":\"g-2\"}]}")
            : (404, "{\"error\":{\"code\":\"Request_ResourceNotFound\",\"message\":\"Resource 'g-9' does not exist\"}}");
        var client = Client();

        var members = await client.GetEntitiesAsync<GraphObject>("groups/g-1/members", Array.Empty<QueryOption>());

        Assert.Equal(new[] { "#microsoft.graph.user", "#microsoft.graph.group" }, members.Values.Select(m => m.Get<string>("@odata.type")));
        var error = await Assert.ThrowsAsync<MsGraphNotFoundException>(() =>
            client.GetEntitiesAsync<GraphObject>("groups/g-9/members", Array.Empty<QueryOption>()));
        Assert.Equal("Resource 'g-9' does not exist", error.Message);
    }

    private sealed class CountersOff : IPerfCounterSettingsService
    {
        public perfCounterSettings Settings => null!;
        public bool IsLevelEnabled(Cyverex.ServiceManager.Schema.Contracts.severity severity) => false;
        public Task EnableAsync() => Task.CompletedTask;
        public Task DisableAsync() => Task.CompletedTask;
        public Task ReconfigureAsync() => Task.CompletedTask;
    }

    // Requests made outside any job: no execution context, so no job error handler changes the retries.
    private sealed class NoContext : IExecutionContextService
    {
        public IExecutionContext Set(string name, string id, bool external, CancellationToken token = default) => throw new NotSupportedException();
        public IExecutionContext Set(string name, IActionContext actionContext) => throw new NotSupportedException();
        public IExecutionContext Get() => null!;
        public IExecutionContext GetById(string ctxId) => null!;
        public IEnumerable<IExecutionContext> GetAll() => Array.Empty<IExecutionContext>();
        public void Remove() { }
    }

    private sealed class FixedTokens : ITokenService
    {
        public Task<AuthToken> GetTokenAsync(string tenantId, string resourceId, string clientId, serviceType type) =>
            Task.FromResult(new AuthToken { AccessToken = "token-for-" + tenantId });

        public Task<AuthToken> GetTokenAsync(string credentialId, string tenantName, string resourceId, string clientId) =>
            throw new NotSupportedException();
    }
}
