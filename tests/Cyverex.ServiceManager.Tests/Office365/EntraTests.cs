using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using PolicyBase = Cyverex.ServiceManager.Policy.Contracts.Policy;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// The Entra module as AddMsGraphServices registers it: the tenant credential upgrade, and conditional
/// access and MFA method writes, each on the input that a tenant plainly gives.
/// </summary>
public class EntraTests
{
    [Fact]
    public async Task CredentialUpgrade_WhenThePermissionCheckFails_KeepsTheExchangeCredential()
    {
        var exchange = new passwordCredential { type = credentialType.exchangeOnline };
        exchange.SetObjectPath("configuration/managedTenants('t1')/credentials('exo-1')");
        var tenant = new managedTenant { id = "t1", credentials = new connectionCredential[] { new passwordCredential { type = credentialType.azureAD }, exchange } };
        var deleted = new List<string>();
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.SearchAllAsync) && method.ReturnType == typeof(Task<List<managedTenant>>))
                return Task.FromResult(new List<managedTenant> { tenant });
            if (method.Name == nameof(IRequestService.DeleteAsync))
                deleted.Add((string)args[0]!);
            return null;
        });
        var validator = FakeOf<IOfficeCredentialsValidator>.Create((method, args) =>
            method.Name == nameof(IOfficeCredentialsValidator.CheckPermissionsAsync)
                ? Task.FromException<IEnumerable<PermisionCheckResult>>(new InvalidOperationException("Directory.ReadWrite.All is not granted"))
                : null);
        using var services = MsGraphServices.Build(s => s
            .AddSingleton(requests)
            .AddSingleton(validator)
            .AddSingleton(FakeOf<IConsentService>.Create((m, a) => null)));

        await services.GetServices<IContractUpgrader>().Single().UpgradeAsync(360, 370);

        Assert.Empty(deleted);
    }

    [Fact]
    public async Task ConditionalAccessCreate_WithABuiltInAuthStrength_SendsItsId()
    {
        const string strengthId = "00000000-0000-0000-0000-000000000002";
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name != nameof(IRequestService.TryGetAsync))
                return null;
            var strength = new GraphObject();
            strength.Set("id", strengthId);
            strength.Set("displayName", "Multifactor authentication");
            strength.Set("policyType", "builtIn");
            return Task.FromResult(strength);
        });
        using var services = MsGraphServices.Build(s => s.AddSingleton(requests), policy: "ConditionalAccessPolicy");
        var entra = new EntraModel(services);
        entra.Contain(entra.Tenant, "conditionalAccessPolicies", entra.Type("conditionalAccessPolicy"));
        var policy = services.GetServices<PolicyBase>().Single();
        var item = new GraphObject();
        item.Set("displayName", "Require MFA for admins");
        item.Set("va_authenticationStrength", new conditionalAccessAuthStrength
        {
            id = strengthId,
            objectName = "Multifactor authentication",
            objectPath = "msGraph/tenants/t1/policies/authenticationStrengthPolicies/" + strengthId,
            builtin = true,
        });
        var request = new CreateRequest(services.GetRequiredService<IQueryFactory>().CreatePath("msGraph/tenants('t1')/conditionalAccessPolicies"), item);

        await policy.PreCreateAsync(request);

        Assert.Equal(strengthId, request.Item.Get<GraphObject>("grantControls")?.Get<string>("authenticationStrength@odata.bind"));
    }

    [Fact]
    public async Task UserCreate_WithAPhoneMethod_AddsTheMethodToTheNewUser()
    {
        var created = new List<string>();
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.SearchAsync))
                return Task.FromResult(new SearchResponse());
            if (method.Name != nameof(IRequestService.CreateAsync))
                return null;
            created.Add((string)args[0]!);
            return Task.FromResult(new GraphObject());
        });
        using var services = MsGraphServices.Build(s => s.AddSingleton(requests), policy: "MfaMethodsPolicy");
        var entra = new EntraModel(services);
        entra.Contain(entra.Tenant, "users", entra.Type("user"));
        var policy = services.GetServices<PolicyBase>().Single();
        var phone = new GraphObject();
        phone.Set("@odata.type", "#microsoft.graph.phoneAuthenticationMethod");
        phone.Set("phoneNumber", "+1 2065550100");
        phone.Set("phoneType", "mobile");
        var item = new GraphObject();
        item.Set("displayName", "Ann Lee");
        item.Set("va_authenticationMethods", new[] { phone });
        var request = new CreateRequest(services.GetRequiredService<IQueryFactory>().CreatePath("msGraph/tenants('t1')/users"), item);

        await policy.PreCreateAsync(request);
        // the provider copies the created user's id into the item and returns it (MsGraphProvider.CreateAsync)
        request.Item.Set("id", "u-1", false);
        request.SetResult(request.Item);
        await policy.PostCreateAsync(request);

        Assert.Equal("msGraph/tenants/t1/users/u-1/authentication/phoneMethods", Assert.Single(created));
    }
}
