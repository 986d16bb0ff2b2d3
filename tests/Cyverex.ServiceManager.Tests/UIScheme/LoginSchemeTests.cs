using System.Reflection;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Navigation;
using Cyverex.ServiceManager.JsonScheme.Api.Controllers;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Logic;
using Cyverex.ServiceManager.JsonScheme.Logic.License;
using Cyverex.ServiceManager.JsonScheme.Schemes;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

public class LoginSchemeTests
{
    // The portal address of the settings; the login scheme's links are rooted at its path.
    private sealed class PortalAt127 : IAdminPortalSettings
    {
        public string GetBasePortalUri() => "https://127.0.0.1/admin";
    }

    // The login route reads neither annotations nor licences; these answer nothing.
    private sealed class Unused : INavigationAnnotationsService, IPromoteButtonService
    {
        public Task<SingletonInfo[]> GetSingletonsAsync() => throw new NotSupportedException();
        public Task<IEnumerable<NavigationInfo>> GetNavigationAnnotationsAsync(IEnumerable<string> schemaPaths) => throw new NotSupportedException();
        public bool IsNavigationEnabled(string path) => throw new NotSupportedException();
        public Task<bool> IsPathWritableAsync(string path) => throw new NotSupportedException();
        public Task<Button> Get() => throw new NotSupportedException();
    }

    private static RootSchemeController Controller(string scheme)
    {
        var http = new DefaultHttpContext();
        http.Request.Scheme = scheme;

        // The logic's own AppInfo and serializer, as its registration builds them.
        var logic = typeof(SchemeRequestContext).Assembly;
        var services = new ServiceCollection().AddSingleton<IAdminPortalSettings, PortalAt127>().BuildServiceProvider();
        var appInfo = (IWebApplicationInfo)ActivatorUtilities.CreateInstance(services, logic.GetType("Cyverex.ServiceManager.JsonScheme.Logic.AppInfo")!);
        var serializer = (IJsonSerializer)Activator.CreateInstance(logic.GetType("Cyverex.ServiceManager.JsonScheme.Logic.Serialization.JsonSerializer")!)!;
        var context = new SchemeRequestContext(appInfo, serializer, new HttpContextAccessor { HttpContext = http });

        return new RootSchemeController(context, new Unused(), new Unused(), new ClientIcons(), NullLogger<RootSchemeController>.Instance)
        {
            ControllerContext = new ControllerContext { HttpContext = http }
        };
    }

    private static JObject Served(IActionResult result)
    {
        var json = Assert.IsType<JsonResult>(result);
        Assert.IsType<LoginScheme>(json.Value);
        return JObject.Parse(JsonConvert.SerializeObject(json.Value, (JsonSerializerSettings)json.SerializerSettings));
    }

    [Fact]
    public void LoginScheme_IsServedAsJsonToAnAnonymousCaller()
    {
        Assert.NotNull(typeof(RootSchemeController).GetMethod(nameof(RootSchemeController.GetLoginScheme))!.GetCustomAttribute<AllowAnonymousAttribute>());

        var scheme = Served(Controller("http").GetLoginScheme());

        Assert.Equal("login-scheme", (string)scheme["type"]);
        Assert.False(string.IsNullOrEmpty((string)scheme["title"]));
        Assert.Equal("/admin/themes/backgrounds/logo.png", (string)scheme["background"]);
        var form = scheme["passwordFlow"]!;
        Assert.Equal(new[] { "username", "password", "keepSignedIn", "submit" }, form["items"]!.Select(i => (string)i["name"]));
        Assert.Equal("/admin/connect/token", (string)form["submit"]!["url"]);
        // Single sign-on is not offered over plain HTTP.
        Assert.Null(scheme["sso"]);
    }

    [Fact]
    public void LoginScheme_OffersSingleSignOnOnlyOverHttps()
    {
        var scheme = Served(Controller("https").GetLoginScheme());

        Assert.Equal("/admin/themes/logos/ms.png", (string)scheme["sso"]!["image"]);
        Assert.False(string.IsNullOrEmpty((string)scheme["sso"]!["title"]));
    }
}
