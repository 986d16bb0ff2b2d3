using Cyverex.ServiceManager.Configuration.Routing.Path;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Xunit;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.ServiceManager.Tests.Provider;

public class PropertyValueRoutingTests
{
    [Fact]
    public void PropertyValueAfterACast_IsRoutedToThePropertyAction()
    {
        var model = new EdmModel();
        var address = new EdmComplexType("test", "address");
        address.AddStructuralProperty("city", EdmPrimitiveTypeKind.String);
        var usAddress = new EdmComplexType("test", "usAddress", address);
        var user = new EdmEntityType("test", "user");
        user.AddKeys(user.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        var home = user.AddStructuralProperty("home", new EdmComplexTypeReference(address, true));
        model.AddElements(new IEdmSchemaElement[] { address, usAddress, user });
        var container = new EdmEntityContainer("test", "container");
        model.AddElement(container);
        var me = container.AddSingleton("me", user);

        // GET me/home/test.usAddress/$value
        var path = new ODataPath(new SingletonSegment(me), new PropertySegment(home), new TypeSegment(usAddress, address, null), new ValueSegment(usAddress));
        var handler = PathHandlers.GetDefault(LogManager.GetLogger(typeof(PropertyValueRoutingTests))).First(h => h.PathTemplates.Contains(path.PathTemplate));
        var routeContext = new RouteContext(new DefaultHttpContext { Request = { Method = "GET" } });

        Assert.Equal("~/singleton/property/cast/$value", path.PathTemplate);
        Assert.Equal("GETPropertyAsync", handler.SelectAction(routeContext, path));
        Assert.Equal("home", routeContext.RouteData.Values["property"]);
    }
}
