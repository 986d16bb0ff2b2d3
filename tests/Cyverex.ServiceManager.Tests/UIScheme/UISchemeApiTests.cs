using System.Reflection;
using System.Security.Claims;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.UIScheme.Api;
using Cyverex.ServiceManager.UIScheme.Api.DependencyInjection;
using Cyverex.ServiceManager.UIScheme.Api.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

public class UISchemeApiTests
{
    // Answers the calls a test names and refuses every other one, so a call nobody expected fails the test.
    public class Refusing : DispatchProxy
    {
        private Dictionary<string, Func<object[], object>> answers = new();

        protected override object Invoke(MethodInfo method, object[] args)
            => answers.TryGetValue(method.Name, out var answer) ? answer(args) : throw new NotSupportedException(method.Name);

        internal static T Of<T>(Dictionary<string, Func<object[], object>> answers = null)
        {
            var proxy = DispatchProxy.Create<T, Refusing>();
            ((Refusing)(object)proxy).answers = answers ?? new();
            return proxy;
        }
    }

    // The model's roots: the scheme service keys its schemes by the singleton names.
    private static ISchema Model()
    {
        var model = new EdmModel();
        var root = new EdmEntityType("cyverex.graph", "msGraphRoot");
        root.AddKeys(root.AddStructuralProperty("id", EdmPrimitiveTypeKind.String));
        model.AddElement(root);
        model.AddElement(new EdmComplexType("cyverex.graph", "softLink"));
        var container = new EdmEntityContainer("cyverex.graph", "container");
        container.AddSingleton("msGraph", root);
        container.AddSingleton("msAd", root);
        model.AddElement(container);
        return Refusing.Of<ISchema>(new()
        {
            [nameof(ISchema.GetSingletons)] = _ => container.Singletons(),
            [nameof(ISchema.GetStructuredType)] = args => model.FindDeclaredType((string)args[0]) as IEdmStructuredType,
        });
    }

    private static IServiceProvider Services() => new ServiceCollection()
        .AddLogging()
        .AddUiSchemeApi()
        .AddSingleton(Model())
        .AddSingleton(Refusing.Of<IWebApplicationInfo>(new() { ["get_RootEndpoint"] = _ => "/admin/" }))
        .AddSingleton(Refusing.Of<IQueryFactory>())
        .AddSingleton(Refusing.Of<IExternalRequestService>())
        .AddSingleton(Refusing.Of<IAnnotationService>())
        .AddSingleton(Refusing.Of<IQueryAnnotations>())
        .AddSingleton(Refusing.Of<INotificationSources>())
        .AddSingleton(Refusing.Of<Cyverex.ServiceManager.Cache.Contracts.ICacheService>())
        .AddSingleton(log4net.LogManager.GetLogger(typeof(UISchemeApiTests)))
        .BuildServiceProvider();

    private static T Controller<T>(IServiceProvider services) where T : ControllerBase
    {
        var controller = ActivatorUtilities.CreateInstance<T>(services);
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity()) } };
        controller.HttpContext.Request.Scheme = "https";
        return controller;
    }

    private static JToken Json(IActionResult result)
    {
        var json = Assert.IsType<JsonResult>(result);
        Assert.Equal(200, json.StatusCode);
        return JToken.Parse(JsonConvert.SerializeObject(json.Value, (JsonSerializerSettings)json.SerializerSettings));
    }

    [Fact]
    public async Task LoginScheme_IsServedAsJson()
    {
        var controller = Controller<GraphUISchemeController>(Services());

        var map = Json(await controller.GetAsync("login", new SchemeContextDto()));

        var scheme = map["medium"]!;
        Assert.Equal("ui-scheme#login", (string)scheme["id"]);
        var ids = scheme["layout"]!.SelectTokens("$..id").Select(t => (string)t).ToArray();
        Assert.Contains("login_button", ids);
        // The background is rooted at the service's endpoint.
        Assert.Equal("url('/admin/themes/backgrounds/logo.png') no-repeat fixed center", (string)scheme["layout"]!["style"]!["background"]);
        // Texts come from the schemes' resources.
        Assert.Contains("Sign in with Microsoft", scheme.ToString());
    }

    [Fact]
    public async Task UnknownScheme_IsNotFound()
    {
        var controller = Controller<AdminUISchemeController>(Services());

        Assert.IsType<NotFoundResult>(await controller.GetAsync("no-such-scheme", new SchemeContextDto(), null));
    }

    [Fact]
    public void Themes_ListTheShippedThemeAndServeItsColours()
    {
        var controller = Controller<UIThemesController>(Services());

        var names = Json(controller.GetInfo()).Select(t => (string)t["name"]);
        Assert.Contains("default", names);

        var theme = Json(controller.Get("DEFAULT"));
        Assert.NotNull(theme["palette"]);
        Assert.NotNull(theme["semanticColors"]);
        Assert.IsType<NotFoundResult>(controller.Get("missing"));
    }
}
