using Cyverex.ServiceManager.Cache.Extensions;
using Cyverex.ServiceManager.Office365;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Office365;

public class RoleManagementPolicyTests
{
    // Stands for a service the rule under test never calls.
    private static T Unused<T>() where T : class => FakeOf<T>.Create((method, _) => throw new NotSupportedException(method.Name));

    [Fact]
    public async Task RoleDefinitionSearch_OnlyUnderRoleManagement_LosesItsPageSize()
    {
        var services = new ServiceCollection()
            .AddCacheServices(new ConfigurationBuilder().Build())
            // as AddMsGraphServices registers the role path translator
            .AddSingleton<RoleEntityTranslatorHandler>()
            .AddSingleton<IRolePathTranslatorHandler>(s => s.GetService<RoleEntityTranslatorHandler>())
            .AddSingleton(Unused<ITenantService>());
        using var provider = QueryPipelineTests.BuildServices(services,
            s => s.AddSingleton(Unused<IRequestService>()).AddSingleton(Unused<IReaderFactory>()));

        // the Entra part of the model the rule reads: msGraph/tenants/roleManagement/directory/roleDefinitions
        var schema = (Cyverex.ServiceManager.Schema.Schema)provider.GetRequiredService<ISchema>();
        var model = (EdmModel)schema.Model;
        EdmEntityType Type(string name)
        {
            var type = new EdmEntityType("microsoft.graph", name);
            type.AddKeys(type.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
            model.AddElement(type);
            return type;
        }
        void Contain(EdmEntityType from, string name, EdmEntityType to, EdmMultiplicity many) =>
            from.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = name, Target = to, TargetMultiplicity = many, ContainsTarget = true });
        var (root, tenant, roleManagement, directory, definition) =
            (Type("msGraphRoot"), Type("msGraphTenant"), Type("roleManagement"), Type("rbacApplication"), Type("unifiedRoleDefinition"));
        Contain(root, "tenants", tenant, EdmMultiplicity.Many);
        Contain(tenant, "roleManagement", roleManagement, EdmMultiplicity.ZeroOrOne);
        Contain(roleManagement, "directory", directory, EdmMultiplicity.ZeroOrOne);
        Contain(directory, "roleDefinitions", definition, EdmMultiplicity.Many);
        Contain(tenant, "roleDefinitions", definition, EdmMultiplicity.Many);
        ((EdmEntityContainer)model.EntityContainer).AddSingleton("msGraph", root);
        schema.Initialize(model);

        var policyType = typeof(RoleEntityTranslatorHandler).Assembly.GetType("Cyverex.ServiceManager.Office365.Policies.RoleManagementPolicy");
        var policy = (ServiceManager.Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(provider, policyType!);
        var factory = provider.GetRequiredService<IQueryFactory>();
        SearchRequest Search(string path) =>
            new(factory.CreateOptions(path, new QueryOption[] { new TopOption(100), new SkipOption(5) }));

        // under roleManagement every role definition is read at once, for the bulk assignment lists
        var roles = Search("msGraph/tenants('t1')/roleManagement/directory/roleDefinitions");
        await policy.PreSearchAsync(roles);
        Assert.Equal((0, 0), (roles.QueryOptions.Top, roles.QueryOptions.Skip));

        // the same type reached outside roleManagement is not the policy's: the page stays
        var other = Search("msGraph/tenants('t1')/roleDefinitions");
        await policy.PreSearchAsync(other);
        Assert.Equal((100, 5), (other.QueryOptions.Top, other.QueryOptions.Skip));
    }
}
