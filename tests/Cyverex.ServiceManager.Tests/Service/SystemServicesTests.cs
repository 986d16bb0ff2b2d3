using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Filter;
using Cyverex.ServiceManager.Http;
using Cyverex.ServiceManager.Service;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Service.Extensions;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Service;

public class SystemServicesTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(SystemServicesTests));

    [Fact]
    public void AddSystemServices_ReadsTheShippedSettings_KestrelOnThisMachineAndAStableSystemId()
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
        using var provider = new ServiceCollection()
            .AddSingleton<IConfiguration>(configuration).AddSingleton(Log)
            .AddSystemServices(configuration).BuildServiceProvider();

        var endpoints = provider.GetRequiredService<IEndpointConfiguration>();
        Assert.False(endpoints.IsHttpSysEnabeld);
        Assert.Equal("http://127.0.0.1:5080", Assert.Single(endpoints.Endpoints).Url);

        var system = provider.GetRequiredService<ISystemEnvironment>();
        Assert.False(string.IsNullOrEmpty(system.HostName));
        Assert.Equal(new SystemEnvironment(Log).SystemId, system.SystemId);
    }

    [Fact]
    public async Task RedirectRemoteRequestToHttps_ServesThisMachineAndRedirectsOthers()
    {
        using var host = await new HostBuilder().ConfigureWebHost(web => web.UseTestServer().Configure(app =>
        {
            app.UseMiddleware<RedirectRemoteRequestToHttpsMiddleware>();
            app.Run(context => context.Response.WriteAsync("served"));
        })).StartAsync();
        var server = host.GetTestServer();

        var local = await server.SendAsync(c => { c.Request.Path = "/v0/jobs"; c.Connection.RemoteIpAddress = IPAddress.Loopback; });
        var remote = await server.SendAsync(c =>
        {
            c.Request.Host = new HostString("sm.example:5080");
            c.Request.Path = "/v0/jobs";
            c.Request.QueryString = new QueryString("?$top=1");
            c.Connection.RemoteIpAddress = IPAddress.Parse("10.1.2.3");
        });

        Assert.Equal(200, local.Response.StatusCode);
        Assert.Equal(307, remote.Response.StatusCode);
        Assert.Equal("https://sm.example/v0/jobs?$top=1", remote.Response.Headers.Location.ToString());
    }

    [Fact]
    public void KnownExceptionFilter_GivesStatusCodeExceptionsTheirCodeAndOthers500()
    {
        var filter = new KnownExceptionFilterAttribute(Log);
        ExceptionContext Handle(Exception exception, string method)
        {
            var http = new DefaultHttpContext();
            http.Request.Method = method;
            var context = new ExceptionContext(new ActionContext(http, new RouteData(), new ActionDescriptor()),
                new List<IFilterMetadata>()) { Exception = exception };
            filter.OnException(context);
            return context;
        }

        var badRequest = Handle(new BadRequestException("<b>name</b> is taken"), "POST");
        var argumentOnGet = Handle(new ArgumentException("bad", "id"), "GET");

        Assert.True(badRequest.ExceptionHandled);
        Assert.Equal(400, badRequest.HttpContext.Response.StatusCode);
        Assert.Equal("name is taken", Assert.IsType<ErrorDetails>(Assert.IsType<JsonResult>(badRequest.Result).Value).Message);
        Assert.Equal(500, argumentOnGet.HttpContext.Response.StatusCode);
    }
}
