using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Policy;

public class CensorPolicyTests
{
    private static async Task<GraphObject> GetAsync(ServiceManager.Policy.Contracts.Policy policy, IServiceProvider provider, RequestSource source)
    {
        var request = new GetEntityRequest(provider.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries('1')", (IEnumerable<QueryOption>)null))
        {
            Context = new RequestContext("1", source, null, null, null, null),
        };
        request.SetResult(new GraphObject(new Dictionary<string, object> { ["name"] = "q", ["advancedFilter"] = "secret eq 1" }));
        await policy.PostGetAsync(request);
        return request.GetResponse().Item;
    }

    [Fact]
    public async Task ExternalGet_MasksConfidentialPropertiesAndMarksTheirPresence()
    {
        var (policy, provider) = AnrSearchPolicyTests.CreatePolicy("CensorPolicy", Array.Empty<string>(), new[] { "advancedFilter", "description" });
        using var _ = provider;

        var external = await GetAsync(policy, provider, RequestSource.External);
        Assert.False(external.IsValueSet("advancedFilter"));
        Assert.Equal(valuePresence.present, external.Get("advancedFilter@confidential"));
        Assert.Equal(valuePresence.absent, external.Get("description@confidential"));
        Assert.Equal("q", external.Get<string>("name"));

        // the service's own reads keep the value
        var internalRead = await GetAsync(policy, provider, RequestSource.Internal);
        Assert.Equal("secret eq 1", internalRead.Get<string>("advancedFilter"));
    }
}
