using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Schema;

public class SchemaRegistrationTests
{
    [Fact]
    public void Registration_LinksStoredSchemaTypesToTheirBaseTypesThroughTheKeyColumn()
    {
        var services = new ServiceCollection().AddSchemaServices(inMemory: true);
        var registered = services.Single(d => d.ServiceType == typeof(ILinkDefintionBuilder) && d.ImplementationType == typeof(SchemaLinkDefintionBuilder));
        var builder = (ILinkDefintionBuilder)ActivatorUtilities.CreateInstance(services.BuildServiceProvider(), registered.ImplementationType!);
        var definitions = builder.GetDefinitions().ToList();

        var derived = definitions.Single(d => d.Relation == "derivedTypes");
        Assert.Equal(("SchemaTypes", "SchemaTypes", "baseTypeId", "baseType"), (derived.LeftType, derived.RightType, derived.RightKey, derived.BackLink));
        Assert.Equal(LinkFlags.Navigation | LinkFlags.Inline | LinkFlags.KeyLink, derived.Flags);
        // every relation keeps its own fixed identity
        Assert.Equal(definitions.Count, definitions.Select(d => d.UniqueId).Distinct().Count());
    }
}
