using Cyverex.ServiceManager.Cache.Extensions;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Office365.Extensions;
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
            .AddMsGraphServices(new ConfigurationBuilder().AddInMemoryCollection(settings ?? new Dictionary<string, string>()).Build())
            .AddCacheServices(new ConfigurationBuilder().Build())
            .AddInjectionServices()
            .AddSingleton<Cyverex.ServiceManager.Schema.Contracts.ISchemaFactory, Cyverex.ServiceManager.Schema.SchemaFactory>();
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

    /// <summary>
    /// The Entra part of the model: msGraph/tenants('…') and, under the tenant, the sets named, as
    /// OfficeSchemaBuilder hangs the Graph sets off the tenant. Returns the types by name.
    /// </summary>
    internal static Dictionary<string, EdmEntityType> AddEntraModel(this ServiceProvider provider, params (string set, string type, string[] props)[] sets)
    {
        var schema = (Cyverex.ServiceManager.Schema.Schema)provider.GetRequiredService<Cyverex.ServiceManager.Schema.Contracts.ISchema>();
        var model = (EdmModel)schema.Model;
        var types = new Dictionary<string, EdmEntityType>();
        EdmEntityType Type(string name, params string[] props)
        {
            var type = new EdmEntityType("microsoft.graph", name);
            type.AddKeys(type.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
            foreach (var prop in props)
                type.AddStructuralProperty(prop, EdmPrimitiveTypeKind.String);
            model.AddElement(type);
            return types[name] = type;
        }
        void Contain(EdmEntityType from, string name, EdmEntityType to) =>
            from.AddUnidirectionalNavigation(new EdmNavigationPropertyInfo { Name = name, Target = to, TargetMultiplicity = EdmMultiplicity.Many, ContainsTarget = true });
        var (root, tenant) = (Type("msGraphRoot"), Type("msGraphTenant"));
        Contain(root, "tenants", tenant);
        foreach (var (set, type, props) in sets)
            Contain(tenant, set, types.GetValueOrDefault(type) ?? Type(type, props));
        ((EdmEntityContainer)model.EntityContainer).AddSingleton("msGraph", root);
        schema.Initialize(model);
        return types;
    }
}
