using System.Net;
using System.Net.Sockets;
using Cyverex.Agent.ForestRecovery.Client;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Flurl;
using Flurl.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// The channel to the service in remote mode, against a service on this machine that takes each request
/// and holds it, as a long poll with nothing to report does.
/// </summary>
public class RemoteChannelTests
{
    [Fact]
    public async Task A_pending_state_poll_ends_when_its_caller_cancels()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var service = new HeldService($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            using var host = new AgentHost(services => services.AddSingleton<IServiceEndpoints>(service).AddSingleton<IAuthenticator>(service),
                settings: new() { ["Agent:OperatingMode"] = "Remote", ["Agent:ServiceEndpoint"] = service.BaseUrl });
            var channel = Assert.IsType<RemoteCommandChannel>(host.Services.GetRequiredService<ICommunicationChannel>());
            host.Workflow.Start(AgentHost.Command("c1", "Echo1"));
            _ = listener.AcceptTcpClientAsync();

            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            var poll = channel.GetCommandStateAsync(host.Workflow.Context, null, 60, cancel.Token);

            Assert.Same(poll, await Task.WhenAny(poll, Task.Delay(TimeSpan.FromSeconds(15))));
            await Assert.ThrowsAnyAsync<Exception>(() => poll);
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>The service's address and an agent token, without a registration round.</summary>
    private sealed class HeldService(string baseUrl) : IServiceEndpoints, IAuthenticator
    {
        public string BaseUrl => baseUrl;
        public bool IsRelayed => false;
        public string? PrimaryServiceHostName => "127.0.0.1";
        public Task<IFlurlRequest> CreateRequestAsync(Url relative) => Task.FromResult<IFlurlRequest>(new FlurlRequest(Url.Combine(baseUrl, relative.ToString())));
        public Task<string> GetEndpointAsync() => Task.FromResult(baseUrl);
        public Task<IEnumerable<string>> ResolveUrisAsync(IEnumerable<string> source) => Task.FromResult(source);
        public Task<IEnumerable<string>> ResolveHostsAsync(IEnumerable<string> source) => Task.FromResult(source);
        public Task<string> GetTokenAsync() => Task.FromResult("token");
        public Task ResetAsync() => Task.CompletedTask;
    }
}
