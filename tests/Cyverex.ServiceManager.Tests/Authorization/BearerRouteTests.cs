using System.Net;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Authorization;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using Cyverex.ServiceManager.UIScheme.Api;
using Cyverex.ServiceManager.UIScheme.Api.DependencyInjection;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Authorization;

/// <summary>
/// The service's authentication as AddAuthorizationServices and UseAuthorizationServices set it up,
/// in front of one of its bearer-protected MVC routes (the admin UI scheme).
/// </summary>
public class BearerRouteTests
{
    // Only the admin UI scheme controller of the service's assembly is routed here.
    private sealed class OnlyAdminScheme : ControllerFeatureProvider
    {
        protected override bool IsController(System.Reflection.TypeInfo typeInfo) =>
            typeInfo.AsType() == typeof(AdminUISchemeController);
    }

    [Fact]
    public async Task BearerRoute_RefusesAnAnonymousCaller()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Authority:Url"] = "http://127.0.0.1:5000",
            ["Authority:InternalUrl"] = "http://127.0.0.1:5000",
            ["Authority:AccessTokenLifeTime"] = "01:00:00",
            ["Authority:RefreshTokenLifeTime"] = "1.00:00:00",
            // the Entra sign-in scheme is the default one and needs a client; its authority is this machine
            ["AadAuthenticationSettings:ClientId"] = "csm.client",
            ["AadAuthenticationSettings:Authority"] = "https://127.0.0.1:5001",
        }).Build();
        var builder = new WebHostBuilder()
            .ConfigureServices(services => services
                .AddSingleton(LogManager.GetLogger(typeof(BearerRouteTests)))
                .AddSingleton(FakeOf<IRequestService>.Create((m, a) => null))
                .AddSingleton(FakeOf<IApplication>.Create((m, a) => null))
                .AddSingleton(FakeOf<ICertificateService>.Create((m, a) => null))
                .AddSingleton(FakeOf<ICacheService>.Create((m, a) => null))
                .AddSingleton(FakeOf<IPrincipalLookupService>.Create((m, a) => null))
                .AddSingleton(FakeOf<IApiAccessCheck>.Create((m, a) => null))
                .AddScoped<AppStateFilter>()
                .AddUiSchemeApi()
                .AddAuthorizationServices(configuration)
                .AddMvc(options => options.EnableEndpointRouting = false)
                .ConfigureApplicationPartManager(parts =>
                {
                    parts.ApplicationParts.Add(new AssemblyPart(typeof(AdminUISchemeController).Assembly));
                    parts.FeatureProviders.Remove(parts.FeatureProviders.OfType<ControllerFeatureProvider>().Single());
                    parts.FeatureProviders.Add(new OnlyAdminScheme());
                }))
            .Configure(app => app
                .UseAuthentication()
                .UseAuthorizationServices()
                .UseMvc());
        using var server = new TestServer(builder);

        var anonymous = await server.CreateClient().GetAsync("/admin/ui-scheme/login");

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.StartsWith("Bearer", anonymous.Headers.WwwAuthenticate.Single().ToString());
    }
}
