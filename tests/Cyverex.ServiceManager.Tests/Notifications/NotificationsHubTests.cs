using System.Security.Claims;
using System.Text.Encodings.Web;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Notifications.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Notifications;

public class NotificationsHubTests
{
    /// <summary>Stands for the service's bearer tokens: every request is the same signed-in user.</summary>
    private class BearerHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync() =>
            Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(
                new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "tester") }, "Bearer")), "Bearer")));
    }

    private static readonly Type HubType = typeof(INotificationSources).Assembly.GetType("Cyverex.ServiceManager.Notifications.NofiticationsHub")!;

    [Fact]
    public async Task Message_sent_to_a_source_reaches_the_client_subscribed_to_it_through_the_hub()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(typeof(INotificationSources),
            typeof(INotificationSources).Assembly.GetType("Cyverex.ServiceManager.Notifications.NotificationSources")!);
        builder.Services.AddAuthentication("Bearer").AddScheme<AuthenticationSchemeOptions, BearerHandler>("Bearer", null);
        builder.Services.AddAuthorization();
        await using var app = builder.Build();
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseNotifications();
        await app.StartAsync();

        var server = app.GetTestServer();
        // "jobs" is the source the job notifications are sent to
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.BaseAddress, "hubs/notifications?type=jobs"), o =>
            {
                o.HttpMessageHandlerFactory = _ => server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        var received = new TaskCompletionSource<string>();
        connection.On<string>("OnMessages", m => received.TrySetResult(m));
        await connection.StartAsync();

        var hub = (IHubContext)app.Services.GetRequiredService(typeof(IHubContext<>).MakeGenericType(HubType));
        var sources = app.Services.GetRequiredService<INotificationSources>();
        // the group is joined while the connection starts; send until it is
        for (var i = 0; i < 50 && !received.Task.IsCompleted; i++)
        {
            await hub.Clients.Group(sources.Get(WellknownNotificationSources.Jobs.ToString())).SendAsync("OnMessages", "job 1 started");
            await Task.WhenAny(received.Task, Task.Delay(200));
        }

        Assert.Equal("job 1 started", await received.Task.WaitAsync(TimeSpan.FromSeconds(1)));
        await connection.DisposeAsync();
    }
}
