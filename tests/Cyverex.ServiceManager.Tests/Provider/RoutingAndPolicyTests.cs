using Cyverex.ServiceManager.Configuration.Routing.Path;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Xunit;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.ServiceManager.Tests.Provider;

public class RoutingAndPolicyTests
{
    private static (EdmEntitySet users, IEdmEntityType user, IEdmNavigationProperty manager, IEdmNavigationProperty reports) BuildModel()
    {
        var model = new EdmModel();
        var user = new EdmEntityType("test", "user");
        user.AddKeys(user.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        var manager = user.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "manager", Target = user, TargetMultiplicity = EdmMultiplicity.ZeroOrOne });
        var reports = user.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = "reports", Target = user, TargetMultiplicity = EdmMultiplicity.Many });
        model.AddElement(user);
        var container = new EdmEntityContainer("test", "container");
        model.AddElement(container);
        var users = container.AddEntitySet("users", user);
        users.AddNavigationTarget(manager, users);
        users.AddNavigationTarget(reports, users);
        return (users, user, manager, reports);
    }

    private static KeySegment Key(string id, IEdmEntityType type, IEdmEntitySet set) =>
        new KeySegment(new[] { new KeyValuePair<string, object>("id", id) }, type, set);

    [Fact]
    public void LongNavigationPath_IsClaimedByTheNavigationHandlerInTheProgramsOrder()
    {
        var (users, user, manager, reports) = BuildModel();
        var log = LogManager.GetLogger(typeof(RoutingAndPolicyTests));
        var handlers = PathHandlers.GetDefault(log).ToList();

        // users('a')/reports('b')/manager: longer than every fixed template
        var path = new ODataPath(
            new EntitySetSegment(users), Key("a", user, users),
            new NavigationPropertySegment(reports, users), Key("b", user, users),
            new NavigationPropertySegment(manager, users));

        Assert.Equal("~/entityset/key/navigation/key/navigation", path.PathTemplate);
        Assert.IsType<NavigationPathHandler>(handlers.First(n => n.CanHanldeImplicitly(null, path)));

        // users('a') alone is a fixed template of the entity handler, not a long path
        var entityPath = new ODataPath(new EntitySetSegment(users), Key("a", user, users));
        Assert.Contains("~/entityset/key", handlers.OfType<EntityPathHandler>().Single().PathTemplates);
        Assert.DoesNotContain(handlers, n => n is NavigationPathHandler && n.CanHanldeImplicitly(null, entityPath));
    }

    private sealed class SearchAndActionPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        public SearchAndActionPolicy() : base(LogManager.GetLogger(typeof(SearchAndActionPolicy)), Cyverex.ServiceManager.Policy.Contracts.PolicyType.General, Guid.NewGuid())
        {
        }

        public override Task PreSearchAsync(SearchRequest request) => Task.CompletedTask;

        public override Task PostExecuteAsync(ActionRequest request) => Task.CompletedTask;
    }

    [Fact]
    public void Policy_ReportsOnlyTheHooksItOverrides()
    {
        var policy = new SearchAndActionPolicy();

        Assert.True(policy.IsPreCallImplemented(RequestType.Search));
        Assert.False(policy.IsPostCallImplemented(RequestType.Search));
        Assert.False(policy.IsPreCallImplemented(RequestType.Get));
        Assert.True(policy.IsPostCallImplemented(RequestType.Action));
        // the dispatcher's names for the same operations
        Assert.True(policy.IsPostCallImplemented(RequestType.Execute));
        Assert.True(policy.IsPreCallImplemented(RequestType.Query));
        Assert.False(policy.IsPreCallImplemented(RequestType.None));
    }
}
