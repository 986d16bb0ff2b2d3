using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using PolicyBase = Cyverex.ServiceManager.Policy.Contracts.Policy;

namespace Cyverex.ServiceManager.Tests.Office365;

// The tenant "check" action as a client posts it on managedTenants: an account that cannot sign
// in is reported as a consent state, not thrown.
public class ManagedTenantPolicyTests
{
    [Fact]
    public async Task Check_AccountThatCannotSignIn_IsReportedAsInvalidCredentials()
    {
        var signIns = new List<string>();
        var validator = FakeOf<IOfficeCredentialsValidator>.Create((m, a) =>
        {
            if (m.Name != nameof(IOfficeCredentialsValidator.AcquireTokenWithRetryAsync))
                return null;
            signIns.Add(((connectionCredential)a[0]!).name);
            return Task.FromException<AuthToken>(new InvalidOperationException("AADSTS50126"));
        });
        using var services = MsGraphServices.Build(s => s.AddSingleton(validator), policy: "ManagedTenantPolicy");
        var policy = services.GetServices<PolicyBase>().Single();

        var request = new ActionRequest(new Dictionary<string, object>
        {
            ["serviceType"] = "azureAD",
            ["accountName"] = "admin@contoso.example",
            ["password"] = "wrong",
        }, services.GetRequiredService<IQueryFactory>().CreatePath("managedTenants/cyverex.graph.check"));

        await policy.PreExecuteAsync(request);

        Assert.True(request.IsHandledBy(policy.Id));
        Assert.Equal(new[] { "admin@contoso.example" }, signIns);
        Assert.Equal(consentState.invalidCredentials, request.GetResponse().Result);
    }
}
