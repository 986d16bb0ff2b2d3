/*
 * Holds one entity set's name and its element type's name and namespace, plus one
 * PropertyResultGroup per category. The groups sit in a concurrent dictionary so that several
 * threads can request and fill them.
 */
using Cyverex.ServiceManager.Office365.Crawler.Contracts;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Office365.Crawler;

internal sealed class EntitySetResult
{
    private readonly ConcurrentDictionary<Category, PropertyResultGroup> properties = new();

    internal EntitySetResult(
        string name,
        string typeName,
        string typeNamespace)
    {
        Name = name;
        TypeName = typeName;
        TypeNamespace = typeNamespace;
    }

    public string Name { get; }

    public string TypeName { get; }

    public string TypeNamespace { get; }

    public PropertyResultGroup[] PropertyGroups => properties.Values.ToArray();

    public IEnumerable<PropertyResultGroup> GetPropertyGroups()
    {
        return properties.Values;
    }

    public PropertyResultGroup GetPropertyGroup(Category category)
    {
        // Creates the category's group on first request and returns that stored instance on every
        // later call.
        return properties.GetOrAdd(category, (c) => new(category));
    }
}
