using Cyverex.ServiceManager.ActiveDirectory;
using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Backup;

public class ActiveDirectoryChangeHandlerTests
{
    /// <summary>
    /// The configuration and AD modules' types; the AD module's post-build step, which loads the
    /// directory's classes, is left out.
    /// </summary>
    internal static EdmModel ConfigurationAndAdModel(ILog logger)
    {
        var modelBuilder = new ModelBuilder(logger);
        ISchemaBuilder configuration = new ConfigurationSchemaBuilder();
        configuration.RegisterTypes(modelBuilder);
        new AdSchemaBuilder(logger, null!).RegisterTypes(modelBuilder);
        var model = (EdmModel)modelBuilder.Build();
        configuration.OnPostBuild(model, null);
        return model;
    }

    [Fact]
    public async Task AdUpdate_OfAPropertyWithoutMetadata_WhenNoEntryNamesItsSource_IsRecorded()
    {
        var logger = LogManager.GetLogger(typeof(ActiveDirectoryChangeHandlerTests));
        using var services = QueryPipelineTests.BuildServices(ConfigurationAndAdModel(logger));
        var schema = services.GetRequiredService<ISchema>();

        // no native names are mapped, and the object carries its own metadata
        var handler = new ActiveDirectoryChangeHandler(logger, schema, null!,
            FakeOf<IAnnotationLookup>.Create((_, _) => null), FakeOf<IADMetadataService>.Create((_, _) => null));
        var setState = new EntitySetState(schema, new partition(), "microsoft.ad.directoryObject", null!, new checkpoint(), new CheckpointProps(), false);
        var user = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "u1",
            ["objectType"] = "microsoft.ad.user",
            ["attributeMetadata"] = new[] { new attributeMetadata { name = "displayName", lastChangeTime = new DateTime(2026, 1, 1), originatingSourceId = Guid.Empty, version = 1 } },
        });
        var description = new GraphChange { Property = "description", OldValues = "Sales", NewValues = "Marketing" };

        var records = await handler.ProcessModificationAsync(new[] { description }, user, setState, "c1");

        var record = Assert.Single(records);
        Assert.Equal(objectChangeType.modified, record.Type);
        Assert.Equal("c1", record.CorrelationId);
        Assert.Same(description, Assert.Single(record.Values));
    }
}
