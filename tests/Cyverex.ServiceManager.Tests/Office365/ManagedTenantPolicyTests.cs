using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Policies;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Office365;

// The tenant "check" action as a client posts it on managedTenants: an account that cannot sign
// in is reported as a consent state, not thrown.
public class ManagedTenantPolicyTests
{
    [Fact]
    public async Task Check_AccountThatCannotSignIn_IsReportedAsInvalidCredentials()
    {
        var tenantType = new EdmEntityType("cyverex.graph", "managedTenant");
        var signIns = new List<string>();
        var schema = FakeOf<ISchema>.Create((m, a) => m.Name == nameof(ISchema.GetEntityType) && (string)a[0]! == "cyverex.graph.managedTenant" ? tenantType : null);
        var validator = FakeOf<IOfficeCredentialsValidator>.Create((m, a) =>
        {
            if (m.Name != nameof(IOfficeCredentialsValidator.AcquireTokenWithRetryAsync))
                return null;
            signIns.Add(((connectionCredential)a[0]!).name);
            return Task.FromException<AuthToken>(new InvalidOperationException("AADSTS50126"));
        });
        var endpoints = FakeOf<IServiceEndpoints>.Create((m, a) => new GraphEndpoint { ClientId = "client", Resource = "http://127.0.0.1:9/" });
        var policy = new ManagedTenantPolicy(LogManager.GetLogger(typeof(ManagedTenantPolicyTests)), schema,
            FakeOf<IAuthenticationUrl>.Create((m, a) => null), FakeOf<IRequestService>.Create((m, a) => null),
            FakeOf<IConsentService>.Create((m, a) => null), FakeOf<IQueryFactory>.Create((m, a) => null),
            FakeOf<ITenantService>.Create((m, a) => null), FakeOf<IV1TokenProvider>.Create((m, a) => null),
            FakeOf<IAzureAuthChecker>.Create((m, a) => null), FakeOf<IDeviceCodeService>.Create((m, a) => null),
            validator, endpoints, FakeOf<ICredentialsAlerts>.Create((m, a) => null));

        var path = FakeOf<IRequestPath>.Create((m, a) => m.Name switch
        {
            "get_LastLiteral" => "cyverex.graph.check",
            "get_EntityType" => tenantType,
            "get_IsMultiTarget" => true,
            _ => null,
        });
        var request = new ActionRequest(new Dictionary<string, object>
        {
            ["serviceType"] = "azureAD",
            ["accountName"] = "admin@contoso.example",
            ["password"] = "wrong",
        }, path);

        await policy.PreExecuteAsync(request);

        Assert.True(request.IsHandledBy(policy.Id));
        Assert.Equal(new[] { "admin@contoso.example" }, signIns);
        Assert.Equal(consentState.invalidCredentials, request.GetResponse().Result);
    }
}
