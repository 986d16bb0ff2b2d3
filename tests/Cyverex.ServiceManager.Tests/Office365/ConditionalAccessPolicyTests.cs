using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using PolicyBase = Cyverex.ServiceManager.Policy.Contracts.Policy;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// Creating a conditional access policy through the Entra policy: the flattened grant relationship
/// the client sends becomes the native grant controls operator before the request goes on.
/// </summary>
public class ConditionalAccessPolicyTests
{
    [Fact]
    public async Task Create_WithRequireAllControls_SendsTheNativeAndOperator_WithoutTheFlattenedProperty()
    {
        using var services = MsGraphServices.Build(policy: "ConditionalAccessPolicy");
        var entra = new EntraModel(services);
        entra.Contain(entra.Tenant, "conditionalAccessPolicies", entra.Type("conditionalAccessPolicy"));
        var policy = services.GetServices<PolicyBase>().Single();
        var item = new GraphObject();
        item.Set("displayName", "Require MFA and compliant device");
        item.Set("va_grantControlsRelationship", grantControlsRelationship.requireAllControls);
        var request = new CreateRequest(services.GetRequiredService<IQueryFactory>().CreatePath("msGraph/tenants('t1')/conditionalAccessPolicies"), item);

        await policy.PreCreateAsync(request);

        Assert.Equal("AND", request.Item.Get<GraphObject>("grantControls")!.Get<string>("operator"));
        Assert.False(request.Item.IsValueSet("va_grantControlsRelationship"));
    }
}
