using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Office365.Policies;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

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
}
