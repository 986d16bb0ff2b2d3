using Cyverex.Graph.PowerShell.Model;
using Xunit;

// The module's current session is one per process, so test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyverex.Graph.PowerShell.Tests;

/// <summary>
/// Edge cases of the Graph module: a disconnect under -WhatIf, and a collection property that was never set.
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
}
