using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using Cyverex.Plugins.Loader;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.Plugins.Telemetry.Tests;

public class TelemetryPluginTests : IAsyncLifetime
{
    // What reached this machine's stand-in for the service API and the telemetry ingestion endpoint.
    private readonly ConcurrentQueue<string> apiCalls = new();
    private readonly ConcurrentQueue<string> telemetry = new();
    private WebApplication listener;
    private string address;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // The service's shipped settings in this output folder name its own Kestrel endpoint.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddInMemoryCollection();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        listener = builder.Build();
        listener.MapGet("/guardian/v0/system", (HttpRequest request) =>
        {
            apiCalls.Enqueue(request.Path + " " + request.Headers.Authorization);
            return Results.Text("{\"version\":\"1.2.3\",\"state\":\"running\"}", "application/json");
        });
        listener.MapPost("/{**path}", async (HttpRequest request) =>
        {
            Stream body = request.Body;
            if (request.Headers.ContentEncoding == "gzip")
                body = new GZipStream(body, CompressionMode.Decompress);
            telemetry.Enqueue(await new StreamReader(body).ReadToEndAsync());
            return Results.Json(new { itemsReceived = 1, itemsAccepted = 1, errors = Array.Empty<object>() });
        });
        await listener.StartAsync();
        address = listener.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
    }

    public async Task DisposeAsync() => await listener.DisposeAsync();

    // The callback object the service hands to the loader for the telemetry plug-in.
    public class Callbacks
    {
        private readonly string endpoint;

        public Callbacks(string endpoint) => this.endpoint = endpoint;

        public string GetGraphAuthTokenAsync(string source) =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("service", source, null, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1)));

        public string GetGraphEndpoint(string source) => endpoint;
    }

    private async Task WaitForAsync(Func<bool> condition)
    {
        for (var i = 0; i < 900 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Loader_StartsThePlugin_WhoseBatchAndReportedEventsReachTheIngestionEndpoint()
    {
        var plugins = Directory.CreateTempSubdirectory("plugins").FullName;
        var target = Path.Combine(plugins, "telemetry");
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugins", "telemetry"), "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(target, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "plugins", "telemetry"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(target, "Cyverex.Plugins.Telemetry"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var configuration = JObject.Parse(File.ReadAllText(Path.Combine(target, "configuration.json")));
        configuration["ConnectionString"] = $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint={address}/";
        File.WriteAllText(Path.Combine(target, "configuration.json"), configuration.ToString());
        File.WriteAllText(Path.Combine(plugins, "manifest.json"),
            "{ \"Version\": \"1.0\", \"Interval\": 86400, \"Plugins\": { \"telemetry\": { \"Version\": \"1.0\", \"TargetPath\": \"telemetry\", \"Binary\": \"Cyverex.Plugins.Telemetry\" } } }");

        using var monitor = new PluginMonitor();
        var plugin = monitor.ConfigurePlugin("telemetry");
        plugin.UsesCallbackService(new Callbacks($"{address}/guardian/v0/"));
        await monitor.StartPluginsAsync(Path.Combine(plugins, "manifest.json"), plugins);

        await WaitForAsync(() => telemetry.Any(t => t.Contains("snapshotFinish")));
        Assert.Contains(apiCalls, c => c.StartsWith("/guardian/v0/system Bearer "));
        Assert.Contains(telemetry, t => t.Contains("\"name\":\"system\"") && t.Contains("1.2.3"));

        await plugin.InvokeMethodAsync("ReportEvent", "licenseStarted", new Dictionary<string, string> { ["edition"] = "trial" });
        await WaitForAsync(() => telemetry.Any(t => t.Contains("licenseStarted") && t.Contains("trial")));
    }
}
