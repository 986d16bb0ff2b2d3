using Cyverex.ServiceManager.JsonScheme.Annotations.Content;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.JsonScheme.Transformers;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Schema;

/// <summary>
/// The schema and scheme builders on plain models: operation parameters, property paths, template
/// types, the grid's selected properties and its Add command.
/// </summary>
public class SchemaEdgeCaseTests
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(SchemaEdgeCaseTests));

    [Fact]
    public void UnboundOperation_KeepsItsFirstParameter_WhenStored()
    {
        var run = new EdmAction("cyverex.graph", "run", null, false, null);
        run.AddParameter("name", EdmCoreModel.Instance.GetString(false));
        run.AddParameter("count", EdmCoreModel.Instance.GetInt32(false));
        var converter = new SchemaElementConverter(null!, new SchemaIdGenerator(), null!, null!, Logger);

        var stored = converter.BuildOperationType(run);

        Assert.Equal(new[] { "name", "count" }, stored.parameters.Select(p => p.name));
    }

    [Fact]
    public void FindProperty_PathPastAPrimitiveProperty_FindsNothing()
    {
        var model = new EdmModel();
        var item = new EdmEntityType("ns", "item");
        item.AddKeys(item.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        item.AddStructuralProperty("name", EdmPrimitiveTypeKind.String);
        item.AddStructuralProperty("size", EdmPrimitiveTypeKind.Int32);
        model.AddElement(item);
        var container = new EdmEntityContainer("ns", "container");
        container.AddEntitySet("items", item);
        model.AddElement(container);
        var schema = new Cyverex.ServiceManager.Schema.Schema(Logger, FakeOf<IModelHelper>.Create((m, a) => null));
        schema.Initialize(model);

        Assert.Equal("size", schema.FindProperty("size")?.Name);
        Assert.Null(schema.FindProperty("name/size"));
    }

    // a template whose property is of its own type is built once, the property pointing back at it
    [Fact]
    public void TemplateType_WithAPropertyOfItsOwnType_IsBuilt()
    {
        var node = new structuredType
        {
            name = "treeNode",
            declaredStructuralProperties = new[] { new structuralProperty { name = "parent", type = "cyverex.graph.treeNode" } },
        };
        var builder = new SchemaElementBuilder(Logger);

        builder.BuildTemplateTypes(new[] { node });

        var type = builder.GetTypeReference("cyverex.graph.treeNode")!.Definition;
        Assert.Same(type, ((IEdmComplexType)type).FindProperty("parent")?.Type.Definition);
    }

    // a copied complex type whose property is of its own type is copied once, the property pointing back at it
    [Fact]
    public void CopyType_ComplexTypeWithAPropertyOfItsOwnType_IsCopied()
    {
        var node = new EdmComplexType("ns", "TreeNode");
        node.AddStructuralProperty("parent", new EdmComplexTypeReference(node, true));
        var builder = new SchemaElementBuilder(Logger);

        var copy = builder.CopyType(new EdmComplexTypeReference(node, true)).Definition;

        Assert.Same(copy, ((IEdmComplexType)copy).FindProperty("parent")?.Type.Definition);
    }

    // the JSON scheme's grid asks for the data of the columns it shows
    [Fact]
    public async Task JsonGrid_SelectsTheColumnProperties()
    {
        var column = new effectiveAnnotation { target = "cyverex.graph.savedQuery/description" };
        column.Set(ShortTerms.GridColumnPosition, 1);
        var type = new effectiveAnnotation { target = "cyverex.graph.savedQuery" };
        type.Set(ShortTerms.EnableQuickFilter, false);
        var requests = FakeOf<IExternalRequestService>.Create((m, a) =>
            m.Name == nameof(IExternalRequestService.ExecuteActionAsync) ? Task.FromResult<object>(new[] { column, type }) : null);
        using var provider = QueryPipelineTests.BuildServices();
        var service = new ContentAnnotationsService(requests, FakeOf<INavigationAnnotationsService>.Create((m, a) => Task.FromResult(false)),
            provider.GetRequiredService<ISchema>(), provider.GetRequiredService<IQueryFactory>(), null!,
            FakeOf<INotificationSources>.Create((m, a) => Array.Empty<NotificationSource>()));

        var grid = (GridContentInfo)await service.GetAsync("savedQueries", false);

        Assert.Contains("description", grid.DetailsListInfo.Url.Split("?$select=")[1].Split(','));
    }

    // a single entity's page offers the operations bound to the entity, not those bound to its set
    [Fact]
    public async Task EntityActions_OfASingleEntity_AreTheEntityBoundOperations()
    {
        var model = new EdmModel();
        var item = new EdmEntityType("ns", "item");
        item.AddKeys(item.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        model.AddElement(item);
        var reset = new EdmAction("ns", "reset", null, true, null);
        reset.AddParameter("bindingParameter", new EdmEntityTypeReference(item, false));
        model.AddElement(reset);
        var import = new EdmAction("ns", "import", null, true, null);
        import.AddParameter("bindingParameter", EdmCoreModel.GetCollection(new EdmEntityTypeReference(item, false)));
        model.AddElement(import);
        var container = new EdmEntityContainer("ns", "container");
        container.AddEntitySet("items", item);
        model.AddElement(container);
        var requests = FakeOf<IExternalRequestService>.Create((m, a) =>
            m.Name == nameof(IExternalRequestService.ExecuteActionAsync) ? Task.FromResult<object>(Array.Empty<effectiveAnnotation>()) : null);
        using var provider = QueryPipelineTests.BuildServices(model);
        var service = new ContentAnnotationsService(requests, null!, provider.GetRequiredService<ISchema>(),
            provider.GetRequiredService<IQueryFactory>(), null!, null!);

        var info = await service.GetEntityActionsAsync("items('1')", false);

        Assert.Equal(new[] { "reset" }, info.Actions.Select(a => a.Name));
    }

    [Fact]
    public void AddCommand_WithSeveralNewObjectTypes_OffersEveryType()
    {
        var transformer = new BuiltinActionTransformer(new ClientIcons());
        var types = new[]
        {
            new NewObjectActionInfo("User", null, "cyverex.graph.user"),
            new NewObjectActionInfo("Group", null, "cyverex.graph.group"),
        };

        var add = transformer.CreateLeadingCommands("users", types).Single(c => c.Key == "Add");

        Assert.Equal(new[] { "cyverex.graph.user", "cyverex.graph.group" }, add.SubMenuProps!.Select(i => i.Key));
    }
}
