using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using Cyverex.ServiceManager.Authorization.Contracts;
using IdentityServer4;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Service;

/// <summary>
/// The service as Program builds it, with every module Startup registers and the settings it ships (037's
/// appsettings.json). SQL Server is not here: the database initialisation fails, the state becomes Failed and
/// the service goes on serving.
/// </summary>
[Collection("Hangfire's global storage")]
public class ServiceStartTests(ServiceStartTests.Service service) : IClassFixture<ServiceStartTests.Service>
{
    public class Service : WebApplicationFactory<Program>
    {
        public Service()
        {
            // The service finds the local time zone among the listed ones, as on Windows; here the local zone
            // is the alias Etc/UTC, which is not listed, so the test runs in UTC (dotnet run: launchSettings.json).
            Environment.SetEnvironmentVariable("TZ", "UTC");
            TimeZoneInfo.ClearCachedData();
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseContentRoot(AppContext.BaseDirectory).UseEnvironment(Environments.Production)
                // The bearer scheme reads the token server's keys from the service's own authority
                // (127.0.0.1:5080); the test server has no socket, so that call is handed to it in process.
                .ConfigureTestServices(services => services.Configure<JwtBearerOptions>("Bearer",
                    options => options.BackchannelHttpHandler = new InProcess(this)));

        private sealed class InProcess(Service service) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
                new HttpMessageInvoker(service.Server.CreateHandler()).SendAsync(request, token);
        }

        /// <summary>The health report once the start has run into the missing database (state Failed).</summary>
        public async Task<string> WaitFailedAsync()
        {
            var client = CreateClient();
            for (var i = 0; ; i++)
            {
                var health = await client.GetStringAsync("/health/ready");
                if (health.Contains("\"failed\"") || i == 120)
                {
                    return health;
                }

                await Task.Delay(500);
            }
        }

        /// <summary>A token from the service's own token server for the service's own account.</summary>
        public Task<string> ServiceTokenAsync() =>
            Services.CreateScope().ServiceProvider.GetRequiredService<IdentityServerTools>()
                .IssueJwtAsync(600, "http://127.0.0.1:5080", new[] { new Claim("sub", ServicePrincipal.Id) });
    }

    [Fact]
    public async Task Start_FailsOnTheMissingDatabase_AndTheApiRefusesWithThatState()
    {
        var health = await service.WaitFailedAsync();
        Assert.Contains("\"database\"", health);
        Assert.Contains("\"error\": \"A network-related", health);

        var client = service.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await service.ServiceTokenAsync());
        var entity = await client.GetAsync("/v0/msAd");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, entity.StatusCode);
        Assert.Contains("A network-related", await entity.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Metadata_IsTheModel_WithEntraAndActiveDirectoryTypes()
    {
        await service.WaitFailedAsync();
        var client = service.CreateClient();
        foreach (var route in new[] { "/v0/$metadata", "/admin/v0/$metadata" })
        {
            var metadata = await client.GetStringAsync(route);
            Assert.Contains("Namespace=\"microsoft.graph\"", metadata);
            Assert.Contains("Namespace=\"microsoft.ad\"", metadata);
            Assert.Contains("<EntityType Name=\"user\"", metadata);
            Assert.Contains("<EntityType Name=\"conditionalAccessPolicy\"", metadata);
        }
    }

    [Fact]
    public async Task Swagger_TokenServer_AndThemes_Answer()
    {
        var client = service.CreateClient();
        var swagger = await client.GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("\"/ui-themes/info\"", swagger);

        var discovery = await client.GetStringAsync("/.well-known/openid-configuration");
        Assert.Contains("\"token_endpoint\"", discovery);
        // an unknown client is refused by the token endpoint itself
        var token = await client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["client_id"] = "unknown", ["username"] = "u", ["password"] = "p"
        }));
        Assert.Equal(HttpStatusCode.BadRequest, token.StatusCode);
        Assert.Contains("invalid_client", await token.Content.ReadAsStringAsync());

        // the themes answer anonymously, here with the state the start left (Starting or Failed)
        var themes = await client.GetAsync("/ui-themes/info");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, themes.StatusCode);
        Assert.Contains("\"message\"", await themes.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task NotificationHub_AcceptsTheServiceBearer()
    {
        await service.WaitFailedAsync();
        var token = await service.ServiceTokenAsync();

        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(service.Server.BaseAddress, "hubs/notifications"), options =>
            {
                options.HttpMessageHandlerFactory = _ => service.Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
                options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();
        await connection.StartAsync();

        Assert.Equal(HubConnectionState.Connected, connection.State);
    }
}
