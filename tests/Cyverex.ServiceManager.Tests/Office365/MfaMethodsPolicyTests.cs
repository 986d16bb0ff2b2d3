using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;
using PolicyBase = Cyverex.ServiceManager.Policy.Contracts.Policy;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// The MFA methods policy as AddMsGraphServices registers it (AddPolicy: a singleton Policy built
/// by the container): a user create never sends the MFA props to the directory.
/// </summary>
public class MfaMethodsPolicyTests
{
    private static readonly EdmEntityType UserType = new("microsoft.graph", "user");

    private static PolicyBase Create()
    {
        var type = typeof(BuiltinPolicyId).Assembly.GetType("Cyverex.ServiceManager.Office365.Policies.MfaMethodsPolicy", true)!;
        var services = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(MfaMethodsPolicyTests)))
            .AddSingleton(FakeOf<ISchema>.Create((m, a) => m.Name == nameof(ISchema.GetEntityType) && (string)a[0]! == "microsoft.graph.user" ? UserType : null))
            .AddSingleton(typeof(PolicyBase), type);
        foreach (var p in type.GetConstructors().Single().GetParameters().Where(p => p.ParameterType != typeof(ILog) && p.ParameterType != typeof(ISchema)))
        {
            var create = typeof(FakeOf<>).MakeGenericType(p.ParameterType).GetMethod("Create")!;
            services.AddSingleton(p.ParameterType, create.Invoke(null, new object[] { (Func<System.Reflection.MethodInfo, object?[], object?>)((_, _) => null) })!);
        }
        return services.BuildServiceProvider().GetServices<PolicyBase>().Single(c => c.Id == BuiltinPolicyId.MfaMethods);
    }

    private static CreateRequest CreateRequest(IEdmEntityType type)
    {
        var path = FakeOf<IRequestPath>.Create((m, _) => m.Name == "get_EntityType" ? type : null);
        var item = new GraphObject();
        item.Set("displayName", "Ann Lee");
        item.Set("va_strongAuthenticationStatus", "enforced");
        item.Set("va_authenticationMethods", new[] { new GraphObject() });
        return new CreateRequest(path, item);
    }

    [Fact]
    public async Task UserCreate_LosesTheMfaProps_AndKeepsTheMethodsForAfterTheCreate_OtherTypesAreLeftAlone()
    {
        var policy = Create();
        var userCreate = CreateRequest(UserType);
        var groupCreate = CreateRequest(new EdmEntityType("microsoft.graph", "group"));

        await policy.PreCreateAsync(userCreate);
        await policy.PreCreateAsync(groupCreate);

        Assert.Equal(new[] { "displayName" }, userCreate.Item.GetPropertyNames());
        Assert.Single((IEnumerable<GraphObject>)userCreate.GetPolicyData(BuiltinPolicyId.MfaMethods)!);
        Assert.Equal(3, groupCreate.Item.GetPropertyNames().Length);
        Assert.Null((object?)groupCreate.GetPolicyData(BuiltinPolicyId.MfaMethods));
    }
}
