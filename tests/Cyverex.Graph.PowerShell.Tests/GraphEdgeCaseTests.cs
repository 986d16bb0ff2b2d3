using System.Net.Http.Headers;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.PowerShell.Model;
using Xunit;

// The module's current session is one per process, so test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyverex.Graph.PowerShell.Tests;

/// <summary>
/// Edge cases of the Graph module: a disconnect under -WhatIf, a collection property that was never set, and a
/// metadata read through a client the caller supplies.
/// </summary>
public sealed class GraphEdgeCaseTests : IDisposable
{
    private readonly ModuleRunspace _module = new ModuleRunspace();

    public void Dispose() => _module.Dispose();

    [Fact]
    public void DisconnectWithWhatIf_KeepsTheSession()
    {
        _module.Connect();

        _module.Run(ps => ps.AddCommand("Disconnect-CGraph").AddParameter("WhatIf"));

        var user = Assert.Single(_module.Run(ps => ps.AddCommand("Get-CGraphResource")
            .AddParameter("ResourceType", "users")
            .AddParameter("Identifier", "u1")));
        Assert.Equal("u1", user.Properties["Id"]?.Value?.ToString());
    }

    [Fact]
    public void CollectionPropertyNeverSet_ReadsAsAnEmptyTypedArray()
    {
        Assert.Empty(new SchemaExtension().TargetTypes);
    }

    [Fact]
    public async Task MetadataReadThroughASuppliedClient_KeepsTheClientsAcceptHeader()
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var metadata = await HttpClientHelper.GetStringAsync(new Uri(_module.Service.BaseUrl + "graph/$metadata"), HttpClientBuilderFactory.GetWrapper(client));

        Assert.Equal(LocalGraphService.Metadata, metadata);
        Assert.Equal("application/json", Assert.Single(client.DefaultRequestHeaders.Accept).MediaType);
    }
}
