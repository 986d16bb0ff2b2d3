using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Policies;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;
using PolicyBase = Cyverex.ServiceManager.Policy.Contracts.Policy;

namespace Cyverex.ServiceManager.Tests.Office365;

public class PermissionGrantPolicyTests
{
    [Fact]
    public async Task GrantRead_IsNamedAfterItsClientPrincipalAndResource()
    {
        // the stored users answer for every ID
        var stored = FakeOf<ILastStateReader>.Create((m, a) =>
        {
            if (m.Name != nameof(ILastStateReader.TryReadByOriginalIdAsync) || (string)a[0]! != "microsoft.graph.user")
                return null;
            var user = new GraphObject();
            user.SetObjectName("name-of-" + a[1]);
            return Task.FromResult(user);
        });
        using var services = MsGraphServices.Build(s => s.AddSingleton(stored));
        var entra = new EntraModel(services);
        entra.Contain(entra.Tenant, "oauth2PermissionGrants", entra.Type("oAuth2PermissionGrant", "clientId", "principalId", "resourceId"));
        var policy = ActivatorUtilities.CreateInstance<PermissionGrantPolicy>(services);
        var request = new GetEntityRequest(services.GetRequiredService<IQueryFactory>().CreateOptions("msGraph/tenants('t1')/oauth2PermissionGrants('g1')", Array.Empty<QueryOption>()));
        var grant = new GraphObject(new Dictionary<string, object> { ["id"] = "g1", ["clientId"] = "app-1", ["principalId"] = "user-1", ["resourceId"] = "api-1" });
        request.SetResult(grant);

        await policy.PostGetAsync(request);

        Assert.Equal("Client: name-of-app-1 | Principal: name-of-user-1 | Resource: name-of-api-1", grant.GetObjectName());
    }

    [Fact]
    public async Task ServicePrincipalGrants_WhoseResourceCannotBeRead_KeepTheRawScope()
    {
        // the tenant-wide grant reads back; its resource service principal does not
        var grant = new GraphObject(new Dictionary<string, object> { ["id"] = "g1", ["clientId"] = "sp1", ["resourceId"] = "api-1", ["consentType"] = "AllPrincipals", ["scope"] = "User.Read" });
        var bulk = FakeOf<IBulkReader>.Create((m, a) =>
        {
            foreach (var id in (IEnumerable<string>)a[0]!)
                ((Action<string, IEnumerable<GraphObject>>)a[3]!)(id, ((Func<string, string>)a[1]!)(id).Contains("oauth2PermissionGrants") ? new[] { grant } : Array.Empty<GraphObject>());
            return Task.CompletedTask;
        });
        using var services = MsGraphServices.Build(s => s.AddSingleton(bulk).AddSingleton(FakeOf<IRequestService>.Create((m, a) => null)), policy: "ServicePrincipalPolicy");
        var entra = new EntraModel(services);
        var grantEntity = (EdmEntityType)services.GetRequiredService<ISchema>().GetEntityType("cyverex.graph.permissionGrantEntity");
        entra.Contain(entra.Contain(entra.Tenant, "servicePrincipals", entra.Type("servicePrincipal")), "va_permissionGrantsNavigation", grantEntity);
        var policy = services.GetServices<PolicyBase>().Single();
        var request = new GetEntityRequest(services.GetRequiredService<IQueryFactory>().CreateOptions("msGraph/tenants('t1')/servicePrincipals('sp1')/va_permissionGrantsNavigation('g1')", Array.Empty<QueryOption>()));
        var item = new GraphObject(new Dictionary<string, object> { ["id"] = "sp1" });
        request.SetResult(item);

        await policy.PostGetAsync(request);

        Assert.Equal("User.Read", Assert.Single(item.Get<permissionGrant[]>("va_permissionGrants")).scopeValue);
    }
}
