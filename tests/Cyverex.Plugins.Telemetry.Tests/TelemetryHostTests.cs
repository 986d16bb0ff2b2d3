using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using Cyverex.Plugins.Telemetry.Contracts;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace Cyverex.Plugins.Telemetry.Tests;

public class TelemetryHostTests
{
    private class Channel : ITelemetryChannel
    {
        public readonly ConcurrentQueue<ITelemetry> Items = new();
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.Enqueue(item);
        public void Flush() { }
        public void Dispose() { }
    }

    private class Services : ITelemetryPluginServices
    {
        public string Endpoint;
        public Task<string> GetGraphAuthTokenAsync(string source) => Task.FromResult(
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("service", source, null, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddHours(1))));
        public string GetGraphEndpoint(string source) => Endpoint;
    }

    [Fact]
    public async Task Batch_CollectsSelectedItemsAndSubqueriesWithCommonData()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var api = builder.Build();
        api.MapGet("/v0/tenants", () => Results.Text("{\"value\":[{\"id\":\"t1\",\"enabled\":true},{\"id\":\"t2\",\"enabled\":false}]}", "application/json"));
        api.MapGet("/v0/tenants/{id}/users", (string id) => Results.Text($"{{\"value\":[1,2,3],\"tenant\":\"{id}\"}}", "application/json"));
        api.MapGet("/v0/system", () => Results.Text("{\"installationId\":\"inst-9\"}", "application/json"));
        await api.StartAsync();
        var address = api.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

        var config = JsonConvert.DeserializeObject<TelemetryHostConfiguration>(@"{
            'ConnectionString': 'InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:9/',
            'CommonData': { 'graph': [ { 'Name': 'common', 'Path': 'system', 'Source': 'guardian' } ] },
            'Telemetry': [ { 'Name': 'daily', 'Period': 3600, 'unknownHandler': [ {} ], 'graph': [
                { 'Name': 'tenantUsers', 'Path': 'tenants', 'Selector': 'value[?enabled].{id: id}', 'Source': 'guardian',
                  'Subquery': { 'Path': 'tenants/<<<id>>>/users', 'Selector': '{tenant: tenant, count: length(value)}', 'Source': 'guardian' } } ] } ]
        }");
        var channel = new Channel();
        using var host = new TelemetryHost();
        host.RegisterHandler("graph", new GraphHandler.Factory(new Services { Endpoint = address + "/v0/" }));
        host.Init(channel, config);
        host.Start();

        for (var i = 0; i < 100 && !channel.Items.OfType<EventTelemetry>().Any(e => e.Name == "snapshotFinish"); i++)
            await Task.Delay(100);
        host.Stop();

        var events = channel.Items.OfType<EventTelemetry>().ToList();
        Assert.Equal(new[] { "snapshotStart", "tenantUsers", "snapshotFinish" }, events.Select(e => e.Name));
        var tenantUsers = events[1];
        Assert.Equal("t1", tenantUsers.Properties["tenant"]);
        Assert.Equal("3", tenantUsers.Properties["count"]);
        Assert.Equal("inst-9", tenantUsers.Context.GlobalProperties["installationId"]);
    }
}
