using Cyverex.ServiceManager.ActiveDirectory;
using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Tests.Office365;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Backup;

public class RestoreHandlersTests
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(RestoreHandlersTests));

    private static GraphObject Link(string id, string value) => new(new Dictionary<string, object>
    {
        ["object"] = new GraphObject(new Dictionary<string, object> { ["id"] = id, ["objectName"] = id }),
        ["additionalValue"] = value,
    });

    [Fact]
    public async Task CompoundLinks_WithOneLinkedObjectGone_KeepTheOtherLinksWhole()
    {
        // the configuration and AD modules' types, and one multi-valued DN-with-binary attribute as the
        // directory schema load adds it to directoryObject
        var model = ActiveDirectoryChangeHandlerTests.ConfigurationAndAdModel(Logger);
        var compoundLink = (IEdmComplexType)model.FindDeclaredType("microsoft.ad.compoundLink");
        ((EdmEntityType)model.FindDeclaredType("microsoft.ad.directoryObject")).AddStructuralProperty("wellKnownObjects",
            new EdmCollectionTypeReference(new EdmCollectionType(new EdmComplexTypeReference(compoundLink, true))));
        using var services = QueryPipelineTests.BuildServices(model);
        var schema = services.GetRequiredService<ISchema>();

        // the forest finds "kept" and "other" but no longer "gone"
        IDictionary<string, object> lookup = null;
        var requestService = FakeOf<IRequestService>.Create((m, a) =>
        {
            if (m.Name != nameof(IRequestService.ExecuteActionAsync))
                return null;
            lookup = (IDictionary<string, object>)a[1]!;
            return Task.FromResult<object>(new[] { "kept", "other" }.Select(id => new GraphObject(new Dictionary<string, object> { ["id"] = id })).ToArray());
        });
        var messages = FakeOf<IActionMessages>.Create((_, _) => null);
        var actionContext = FakeOf<IJobActionContext>.Create((m, _) => m.Name == "get_Messages" ? messages : null);
        var handler = new CompoundLinkRestoreHandler(schema, services.GetRequiredService<IQueryFactory>(), requestService, Logger);

        var user = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "u1",
            ["objectType"] = "microsoft.ad.directoryObject",
            ["originalObjectPath"] = GraphPath.BuildAdEntity("f1", "p1", "directoryObjects", "u1"),
        });
        var kept = Link("kept", "B:2:01:CN=Kept");
        var other = Link("other", "B:2:02:CN=Other");
        var update = new EntityUpdate(new GraphObject(new Dictionary<string, object>
        {
            ["wellKnownObjects"] = new[] { kept, Link("gone", "B:2:03:CN=Gone"), other },
        }));

        await handler.OnPreUpdateAsync(new UpdateTarget(schema, new EntityPair(user, user), null), update,
            new RestoreContext(actionContext, new restoreOptions(), null));

        Assert.Equal("f1", lookup!["forestId"]);
        var value = Assert.IsAssignableFrom<IEnumerable<GraphObject>>(update.ChangedProps.Get("wellKnownObjects"));
        Assert.Equal(new[] { kept, other }, value);
    }

    [Fact]
    public async Task ApplicationBackedUpWithoutAppId_TakesTheLiveAppIdInItsIdentifierUris()
    {
        using var services = QueryPipelineTests.BuildServices();
        var schema = services.GetRequiredService<ISchema>();
        new EntraModel(services).Type("application", "appId");
        var handler = new ApplicationPropHandler(schema, Logger);

        var live = new GraphObject(new Dictionary<string, object>
        {
            ["objectType"] = "microsoft.graph.application",
            ["appId"] = "22222222-2222-2222-2222-222222222222",
        });
        var lastState = new GraphObject(new Dictionary<string, object> { ["objectType"] = "microsoft.graph.application" });
        var update = new EntityUpdate(new GraphObject(new Dictionary<string, object>
        {
            ["identifierUris"] = new[] { "api://11111111-1111-1111-1111-111111111111" },
        }));

        await handler.OnPreUpdateAsync(new UpdateTarget(schema, new EntityPair(live, lastState), null), update, null!);

        Assert.Equal(new[] { "api://22222222-2222-2222-2222-222222222222" }, update.ChangedProps.Get("identifierUris"));
    }
}
