using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using PolicyBase = Cyverex.ServiceManager.Policy.Contracts.Policy;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// The MFA methods policy as AddMsGraphServices registers it (AddPolicy: a singleton Policy built
/// by the container): a user create never sends the MFA props to the directory.
/// </summary>
public class MfaMethodsPolicyTests
{
    [Fact]
    public async Task UserCreate_LosesTheMfaProps_AndKeepsTheMethodsForAfterTheCreate_OtherTypesAreLeftAlone()
    {
        using var services = MsGraphServices.Build(policy: "MfaMethodsPolicy");
        var entra = new EntraModel(services);
        entra.Contain(entra.Tenant, "users", entra.Type("user"));
        entra.Contain(entra.Tenant, "groups", entra.Type("group"));
        var policy = services.GetServices<PolicyBase>().Single();
        CreateRequest Create(string set)
        {
            var item = new GraphObject();
            item.Set("displayName", "Ann Lee");
            item.Set("va_strongAuthenticationStatus", "enforced");
            item.Set("va_authenticationMethods", new[] { new GraphObject() });
            return new CreateRequest(services.GetRequiredService<IQueryFactory>().CreatePath($"msGraph/tenants('t1')/{set}"), item);
        }
        var userCreate = Create("users");
        var groupCreate = Create("groups");

        await policy.PreCreateAsync(userCreate);
        await policy.PreCreateAsync(groupCreate);

        Assert.Equal(new[] { "displayName" }, userCreate.Item.GetPropertyNames());
        Assert.Single((IEnumerable<GraphObject>)userCreate.GetPolicyData(BuiltinPolicyId.MfaMethods)!);
        Assert.Equal(3, groupCreate.Item.GetPropertyNames().Length);
        Assert.Null((object?)groupCreate.GetPolicyData(BuiltinPolicyId.MfaMethods));
    }
}
