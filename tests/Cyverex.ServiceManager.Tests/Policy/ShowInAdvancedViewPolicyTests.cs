using Cyverex.ServiceManager.Policy.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.UriParser;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Policy;

public class ShowInAdvancedViewPolicyTests
{
    [Fact]
    public async Task AdminPortalSearch_GetsTheAdvancedViewFilterJoinedToItsOwn()
    {
        var services = new ServiceCollection().AddPolicyServices(new ConfigurationBuilder().Build());
        using var provider = QueryPipelineTests.BuildServices(services);
        // the policy as AddPolicyServices registers it
        var registered = services.Single(d => d.ServiceType == typeof(ServiceManager.Policy.Contracts.Policy) &&
            d.ImplementationType?.Name == "ShowInAdvancedViewPolicy");
        var policy = (ServiceManager.Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(provider, registered.ImplementationType!);
        var factory = provider.GetRequiredService<IQueryFactory>();

        var admin = new SearchRequest(factory.CreateOptions("savedQueries", new QueryOption[] { new FilterOption("shared eq true") }))
        {
            Context = new RequestContext("1", RequestSource.External, null, null, RequestExtension.CreateAdminPortalOptions(), null),
        };
        await policy.PreSearchAsync(admin);

        var filter = Assert.IsType<BinaryOperatorNode>(admin.QueryOptions.Filter.Expression);
        Assert.Equal(BinaryOperatorKind.And, filter.OperatorKind);
        Assert.Equal(new[] { "shared", "showInAdvancedViewOnly" }, admin.QueryOptions.Filter.AffectedProps);

        // other clients see the flagged items: no filter is added
        var portal = new SearchRequest(factory.CreateOptions("savedQueries", (IEnumerable<QueryOption>)null))
        {
            Context = new RequestContext("2", RequestSource.External, null, null, null, null),
        };
        await policy.PreSearchAsync(portal);
        Assert.Null(portal.QueryOptions.Filter);
    }
}
