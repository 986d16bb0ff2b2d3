using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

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
        var capType = new EdmEntityType("microsoft.graph", "conditionalAccessPolicy");
        var services = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(ConditionalAccessPolicyTests)))
            .AddSingleton(FakeOf<ISchema>.Create((method, args) => method.Name == nameof(ISchema.GetEntityType) ? capType : null))
            .AddSingleton(FakeOf<IRequestService>.Create((method, args) => null))
            .AddSingleton(FakeOf<ICacheService>.Create((method, args) => null))
            .BuildServiceProvider();
        var type = typeof(IApplicationVaService).Assembly.GetType("Cyverex.ServiceManager.Office365.Policies.ConditionalAccessPolicy")!;
        var policy = (Cyverex.ServiceManager.Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(services, type);
        var item = new GraphObject();
        item.Set("displayName", "Require MFA and compliant device");
        item.Set("va_grantControlsRelationship", grantControlsRelationship.requireAllControls);
        var request = new CreateRequest(FakeOf<IRequestPath>.Create((method, args) => method.Name == "get_EntityType" ? capType : null), item);

        await policy.PreCreateAsync(request);

        Assert.Equal("AND", request.Item.Get<GraphObject>("grantControls")!.Get<string>("operator"));
        Assert.False(request.Item.IsValueSet("va_grantControlsRelationship"));
    }
}
