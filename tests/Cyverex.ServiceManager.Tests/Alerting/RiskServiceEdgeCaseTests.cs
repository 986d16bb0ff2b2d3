using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.RiskAssessment;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Alerting;

/// <summary>An alert whose rule is gone (no rule id, or the rule no longer loads): the alert exists, its rule does not;
/// and alerts searched with their rule's threat description, which only the rule holds.</summary>
public class RiskServiceEdgeCaseTests
{
    private static (RiskService Service, List<string> Calls) Service()
    {
        var calls = new List<string>();
        var requests = FakeOf<IRequestService>.Create((method, _) =>
        {
            calls.Add(method.Name);
            return null;
        });
        return (new RiskService(log4net.LogManager.GetLogger(typeof(RiskServiceEdgeCaseTests)), null!, null!, null!, requests), calls);
    }

    [Fact]
    public async Task RunningAnAction_OfAnAlertWithoutItsRule_DoesNothing()
    {
        var (service, calls) = Service();

        await service.ExecuteActionAsync("alert-1", "Disable account", new ThreatCheckResult { AlertId = "alert-1", Alert = new riskAlert() });

        Assert.Empty(calls);
    }

    [Fact]
    public async Task ExcludingTheTarget_OfAnAlertWithoutItsRule_DoesNothing()
    {
        var (service, calls) = Service();

        await service.ExcludeTargetAsync("alert-1", new ThreatCheckResult { AlertId = "alert-1", Alert = new riskAlert() });

        Assert.Empty(calls);
    }

    [Fact]
    public async Task SearchingAlertsForTheirThreatDescription_CopiesItFromEachAlertsRule()
    {
        using var provider = QueryPipelineTests.BuildServices(QueryPipelineTests.Model(new ConfigurationSchemaBuilder(), new AlertSchemaBuilder(), new RiskSchemaBuilder()),
            new ServiceCollection().AddSingleton(FakeOf<IPortalUriFormatter>.Create((_, _) => null)).AddSingleton(FakeOf<IRiskService>.Create((_, _) => null)));
        var policy = (ServiceManager.Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(provider, typeof(RiskService).Assembly.GetType("Cyverex.ServiceManager.RiskAssessment.RiskAlertPolicy")!);
        var request = new SearchRequest(provider.GetRequiredService<IQueryFactory>()
            .CreateOptions("alerts/cyverex.graph.riskAlert", new QueryOption[] { new SelectOption("name", "threatDescription") }));

        await policy.PreSearchAsync(request);
        var rule = new GraphObject(new Dictionary<string, object> { ["threatDescription"] = "Stale admin account" });
        request.SetResult(new CollectionSearchResultsEnumerator(new[] { new GraphObject(new Dictionary<string, object> { ["name"] = "a1", ["originatingAlertingRule"] = rule }) }));
        await policy.PostSearchAsync(request);

        var items = request.GetResponse()!.Items!;
        Assert.True(await items.MoveNextAsync());
        Assert.Equal("Stale admin account", items.Current.Get<string>("threatDescription"));
    }
}
