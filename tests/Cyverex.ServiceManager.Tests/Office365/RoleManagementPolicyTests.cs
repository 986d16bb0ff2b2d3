using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Office365;

public class RoleManagementPolicyTests
{
    [Fact]
    public async Task RoleDefinitionSearch_OnlyUnderRoleManagement_LosesItsPageSize()
    {
        using var provider = MsGraphServices.Build(policy: "RoleManagementPolicy");

        // the Entra part of the model the rule reads: msGraph/tenants/roleManagement/directory/roleDefinitions
        var entra = new EntraModel(provider);
        var definition = entra.Type("unifiedRoleDefinition");
        var directory = entra.Contain(entra.Contain(entra.Tenant, "roleManagement", entra.Type("roleManagement"), false), "directory", entra.Type("rbacApplication"), false);
        entra.Contain(directory, "roleDefinitions", definition);
        entra.Contain(entra.Tenant, "roleDefinitions", definition);

        var policy = provider.GetServices<ServiceManager.Policy.Contracts.Policy>().Single();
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
