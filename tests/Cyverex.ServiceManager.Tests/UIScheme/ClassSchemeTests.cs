using System.Security.Claims;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Cyverex.ServiceManager.UIScheme.Api;
using Cyverex.ServiceManager.UIScheme.Api.DependencyInjection;
using Cyverex.ServiceManager.UIScheme.Api.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.ServiceManager.Tests.UIScheme;

/// <summary>
/// The admin UI scheme of a schema class (the grid of managed tenants under the configuration
/// root), built by the UI scheme module over the service's own model and query parser.
/// </summary>
public class ClassSchemeTests
{
    // Modules the scheme asks for lists (notification sources, annotations) answer with none.
    private static object? None(System.Reflection.MethodInfo method, object?[] args)
    {
        var type = method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
            ? method.ReturnType.GetGenericArguments()[0] : method.ReturnType;
        var element = type.IsArray ? type.GetElementType()
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type.GetGenericArguments()[0] : null;
        if (element is null)
        {
            return null;
        }
        var empty = Array.CreateInstance(element, 0);
        return type == method.ReturnType ? empty
            : typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type).Invoke(null, new object[] { empty });
    }

    private static effectiveAnnotation Column(string target, int? position)
    {
        var annotation = new effectiveAnnotation { target = target };
        if (position is not null)
        {
            annotation.Set(ShortTerms.GridColumnPosition, position.Value);
        }
        return annotation;
    }

    // The managed tenant class's grid scheme, served over its effective annotations.
    private static async Task<JToken> ClassGridSchemeAsync(effectiveAnnotation[] annotations)
    {
        var services = new ServiceCollection()
            .AddLogging()
            .AddInjectionServices()
            .AddUiSchemeApi()
            .AddSingleton(FakeOf<IWebApplicationInfo>.Create((m, a) => m.Name == "get_RootEndpoint" ? "/admin/" : null))
            .AddSingleton(FakeOf<IAnnotationService>.Create(None))
            .AddSingleton(FakeOf<IQueryAnnotations>.Create(None))
            .AddSingleton(FakeOf<INotificationSources>.Create(None))
            .AddSingleton(FakeOf<ICacheService>.Create(None))
            .AddSingleton(FakeOf<IExecutionContextService>.Create(None));
        // The class's effective annotations come through the external request service from the
        // annotations store (SQL Server, not here).
        var requests = FakeOf<IExternalRequestService>.Create((m, a) =>
            m.Name == nameof(IExternalRequestService.ExecuteActionAsync) ? Task.FromResult<object>(annotations)
            : m.Name == nameof(IExternalRequestService.GetAsync) ? Task.FromResult<GraphObject>(new serviceRoot { namespaces = new[] { new serviceNamespace { name = "configuration" } } })
            : None(m, a));
        using var provider = QueryPipelineTests.BuildServices(services, s => s.AddSingleton(requests));
        var controller = ActivatorUtilities.CreateInstance<AdminUISchemeController>(provider);
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity()) } };

        var result = Assert.IsType<JsonResult>(await controller.GetAsync(Uri.EscapeDataString("configuration/managedTenants"), new SchemeContextDto(), null));

        Assert.Equal(200, result.StatusCode);
        var json = JToken.Parse(JsonConvert.SerializeObject(result.Value, (JsonSerializerSettings)result.SerializerSettings));
        return json["medium"]!;
    }

    [Fact]
    public async Task ClassGridScheme_IsServedAsJson()
    {
        // two columns of the managed tenant class
        var scheme = await ClassGridSchemeAsync(new[]
        {
            Column("cyverex.graph.managedTenant/name", 1),
            Column("cyverex.graph.managedTenant/description", 2),
            Column("cyverex.graph.managedTenant", null),
        });

        Assert.Equal("ui-scheme#edm-grid", (string?)scheme["id"]);
        // the columns are the class's properties with a grid position, in that order
        var columns = scheme.SelectTokens("$..columns").Single();
        Assert.Equal(new[] { "name", "description" }, columns.Select(c => (string?)c["fieldName"]));
        Assert.Equal(new[] { "Name", "Description" }, columns.Select(c => (string?)c["displayName"]));
        // and the grid reads the class's entity set through the service's route, selecting them
        Assert.Contains(scheme.SelectTokens("$..*").OfType<JValue>().Select(v => v.Value as string),
            v => v?.StartsWith("/v0/configuration/managedTenants?$select=") == true && v.Contains("name,description"));
    }

    // with no column at a positive grid position, the class's own columns are shown, not another class's
    [Fact]
    public async Task ClassGridScheme_WithoutPositionedColumns_ShowsTheClassesOwnColumns()
    {
        var scheme = await ClassGridSchemeAsync(new[]
        {
            Column("cyverex.graph.managedTenant/name", 0),
            Column("cyverex.graph.savedQuery/shared", 0),
            Column("cyverex.graph.managedTenant", null),
        });

        var columns = scheme.SelectTokens("$..columns").Single();
        Assert.Equal(new[] { "name" }, columns.Select(c => (string?)c["fieldName"]));
    }

    // a class that does not declare contains-search support is searched by name prefix
    [Fact]
    public async Task ClassGridSearch_WithoutContainsSupport_MatchesTheStartOfTheName()
    {
        var name = Column("cyverex.graph.managedTenant/name", 1);
        name.Set(ShortTerms.ANRSet, true);

        var scheme = await ClassGridSchemeAsync(new[] { name, Column("cyverex.graph.managedTenant", null) });

        var condition = scheme.SelectTokens("$..expressions[*]").Single();
        Assert.Equal("name", (string?)condition["property"]);
        Assert.Equal("startsWith", (string?)condition["operation"]);
    }
}
