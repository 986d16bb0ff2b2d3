using Cyverex.ServiceManager.Cache.Extensions;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Office365.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using PolicyBase = Cyverex.ServiceManager.Policy.Contracts.Policy;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// The Entra module as Startup registers it (AddMsGraphServices) over the provider module and its schema
/// (QueryPipelineTests.BuildServices). A service of another module that the test does not give is an empty
/// fake; of the module's policies only the one named is kept.
/// </summary>
internal static class MsGraphServices
{
    internal static ServiceProvider Build(Action<IServiceCollection> replace = null, IDictionary<string, string> settings = null, string policy = null)
    {
        var services = new ServiceCollection()
            .AddMsGraphServices(new ConfigurationBuilder().AddInMemoryCollection(settings ?? new Dictionary<string, string>
            {
                ["GraphSettings:Endpoints:MsGraph:ApiUrl"] = "http://127.0.0.1:9/v1.0",
                ["GraphSettings:Endpoints:MsGraph:ClientId"] = "client",
                ["GraphSettings:Endpoints:MsGraph:Resource"] = "http://127.0.0.1:9/",
            }).Build())
            .AddCacheServices(new ConfigurationBuilder().Build())
            .AddInjectionServices()
            .AddSingleton<ISchemaFactory, Cyverex.ServiceManager.Schema.SchemaFactory>();
        foreach (var other in services.Where(d => d.ServiceType == typeof(PolicyBase) && d.ImplementationType?.Name != policy).ToArray())
            services.Remove(other);
        return QueryPipelineTests.BuildServices(services, s =>
        {
            replace?.Invoke(s);
            var given = s.Select(d => d.ServiceType).ToHashSet();
            foreach (var type in s.Where(d => d.ImplementationType != null).ToArray()
                         .SelectMany(d => d.ImplementationType.GetConstructors().SelectMany(c => c.GetParameters()))
                         .Select(p => p.ParameterType).Where(t => t.IsInterface && !t.IsGenericType && given.Add(t)))
            {
                var create = typeof(FakeOf<>).MakeGenericType(type).GetMethod("Create")!;
                s.AddSingleton(type, create.Invoke(null, new object[] { (Func<System.Reflection.MethodInfo, object[], object>)((_, _) => null) })!);
            }
        });
    }
}

/// <summary>
/// The Entra part of the model, msGraph/tenants('…')/…, as OfficeSchemaBuilder hangs Graph's types off the
/// tenant; the schema is initialized again after each addition.
/// </summary>
internal sealed class EntraModel
{
    private readonly Cyverex.ServiceManager.Schema.Schema schema;
    private readonly EdmModel model;

    public EntraModel(ServiceProvider services)
    {
        schema = (Cyverex.ServiceManager.Schema.Schema)services.GetRequiredService<ISchema>();
        model = (EdmModel)schema.Model;
        var root = Type("msGraphRoot");
        ((EdmEntityContainer)model.EntityContainer).AddSingleton("msGraph", root);
        Tenant = Contain(root, "tenants", Type("msGraphTenant"));
    }

    public EdmEntityType Tenant { get; }

    public EdmEntityType Type(string name, params string[] props)
    {
        var type = new EdmEntityType("microsoft.graph", name);
        type.AddKeys(type.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        foreach (var prop in props)
            type.AddStructuralProperty(prop, EdmPrimitiveTypeKind.String);
        model.AddElement(type);
        schema.Initialize(model);
        return type;
    }

    public EdmEntityType Contain(EdmEntityType from, string name, EdmEntityType to, bool many = true)
    {
        from.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo
            { Name = name, Target = to, TargetMultiplicity = many ? EdmMultiplicity.Many : EdmMultiplicity.ZeroOrOne, ContainsTarget = true });
        schema.Initialize(model);
        return to;
    }
}
