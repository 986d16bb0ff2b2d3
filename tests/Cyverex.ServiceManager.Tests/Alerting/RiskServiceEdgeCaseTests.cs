using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.RiskAssessment;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Tests.Storage;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Alerting;

/// <summary>An alert whose rule is gone (no rule id, or the rule no longer loads): the alert exists, its rule does not.</summary>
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
}
