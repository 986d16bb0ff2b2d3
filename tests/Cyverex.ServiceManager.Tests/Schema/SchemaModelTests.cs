using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Schema;

public class SchemaModelTests
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(SchemaModelTests));

    // The steps of SchemaLoader.Load: every module registers its types, the model is built, then
    // each module's OnPostBuild adds what it builds by hand.
    private static EdmModel BuildModel(params ISchemaBuilder[] modules)
    {
        var modelBuilder = new ModelBuilder(Logger);
        foreach (var module in modules)
            module.RegisterTypes(modelBuilder);
        var model = (EdmModel)modelBuilder.Build();
        foreach (var module in modules)
            module.OnPostBuild(model, null);
        return model;
    }

    private static IEdmAction BoundAction(IEdmModel model, string name, string bindingType) =>
        model.SchemaElements.OfType<IEdmAction>().SingleOrDefault(a =>
            a.Name == name && a.IsBound && a.Parameters.First().Type.Definition.AsElementType().FullTypeName() == bindingType);

    [Fact]
    public void Model_HoldsTheRootsAndActionsTheModulesRegister()
    {
        var model = BuildModel(new ConfigurationSchemaBuilder());

        var container = model.EntityContainer;
        Assert.Equal("ServiceManager", container.Name);
        Assert.Equal("cyverex.graph.schemaRoot", container.FindSingleton("schema")?.EntityType().FullTypeName());
        Assert.Equal("cyverex.graph.configurationRoot", container.FindSingleton("configuration")?.EntityType().FullTypeName());
        Assert.NotNull(container.FindSingleton("settings"));
        Assert.NotNull(container.FindEntitySet("managedTenants"));
        Assert.NotNull(container.FindEntitySet("connectionCredentials"));

        // entity, the root type every model shares, is keyed by id
        var entity = model.FindDeclaredType("cyverex.graph.entity") as IEdmEntityType;
        Assert.Equal(new[] { "id" }, entity!.Key().Select(k => k.Name));

        // actions named in Constants/Actions.cs, as the modules bind them
        Assert.NotNull(BoundAction(model, Actions.Schema.LoadAnnotations.Name, "cyverex.graph.serviceRoot"));
        Assert.NotNull(BoundAction(model, Actions.Credential.Grant.Name, "cyverex.graph.connectionCredential"));
        Assert.NotNull(BoundAction(model, Actions.Credential.CheckConsent, "cyverex.graph.connectionCredential"));
        var copy = BoundAction(model, Actions.Entities.Copy.Name, "cyverex.graph.directoryObject");
        Assert.Equal(Actions.Entities.Copy.FullName, copy!.FullName());
        Assert.Contains(copy.Parameters, p => p.Name == Actions.Entities.Copy.Parameters.Name && p is IEdmOptionalParameter);
        var generateName = BoundAction(model, Actions.Entities.UniqueName.Name, "cyverex.graph.entity");
        Assert.True(generateName!.Parameters.First().Type.IsCollection());

        // the grant action on the managedTenants collection takes the account name explicitly
        var tenantGrant = model.SchemaElements.OfType<IEdmAction>().Single(a =>
            a.Name == "grant" && a.Parameters.First().Type.IsCollection());
        Assert.Equal(new[] { "bindingParameter", "accountName", "appUrl", "password" }, tenantGrant.Parameters.Select(p => p.Name));
    }

    [Fact]
    public void ExternalAnnotations_ReportsAnnotationFileErrorsAndSkipsAMissingFile()
    {
        var fileSystem = new FileSystemService(Logger);
        var path = fileSystem.GetFullPath("SchemaTemplates/ODataAnnotations.xml");
        var annotations = new ExternalAnnotations(fileSystem, null, null, Logger);
        var model = BuildModel(new ConfigurationSchemaBuilder());

        if (File.Exists(path))
            File.Delete(path);
        Assert.Empty(annotations.LoadFromXmlFiles(model));

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path,
            "<edmx:Edmx Version=\"4.0\" xmlns:edmx=\"http://docs.oasis-open.org/odata/ns/edmx\"><edmx:DataServices>" +
            "<Schema Namespace=\"x\" xmlns=\"http://docs.oasis-open.org/odata/ns/edm\"><EntityType Name=\"broken\"><Key><PropertyRef Name=\"id\" /></Key>" +
            "</Schema></edmx:DataServices></edmx:Edmx>");
        try
        {
            var error = Assert.Throws<InvalidOperationException>(() => annotations.LoadFromXmlFiles(model));
            Assert.False(string.IsNullOrWhiteSpace(error.Message));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MessageSeverities_AreTheOutcomeLevelsNotTheRiskLevels()
    {
        var severities = SeverityExtension.GetMessageSeverities().ToHashSet();

        Assert.Contains(severity.informational, severities);
        Assert.Contains(severity.error, severities);
        Assert.DoesNotContain(severity.low, severities);
        Assert.DoesNotContain(severity.critical, severities);
    }
}
