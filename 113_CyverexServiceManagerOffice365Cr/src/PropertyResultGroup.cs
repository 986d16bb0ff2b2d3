/*
 * Collects the test results for one category, keyed by property name without regard to case.
 * Results are added through the three Add methods and read back either as a live view or as an
 * array copy.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Crawler;

internal sealed class PropertyResultGroup
{
    /// <summary>
    /// Dictionary.Add throws ArgumentException when a name is added twice, including names that
    /// differ only in case, such as "id" and "Id".
    /// </summary>
    private readonly Dictionary<string, PropertyResult> properties = new(StringComparer.OrdinalIgnoreCase);

    public PropertyResultGroup(Category category)
    {
        this.Category = category;
    }

    public Category Category { get; }

    /// <summary>
    /// Copies the values into a new array on each access, unlike GetProperties, which exposes the
    /// dictionary's live collection.
    /// </summary>
    public PropertyResult[] Properties => properties.Values.ToArray();

    public IEnumerable<PropertyResult> GetProperties() => properties.Values;

    public PropertyResult AddTestSuccess(string name, bool isNavigation, GraphObject? graph)
    {
        PropertyResult result = new()
        {
            Name = name,
            IsNavigation = isNavigation,
            TestSuccess = true,
            Error = null,
            GraphObject = graph
        };

        properties.Add(name, result);
        return result;
    }

    /// <summary>
    /// Records a success that still carries an exception; the converter turns such a result into a
    /// false annotation.
    /// </summary>
    public PropertyResult AddTestSuccess(string name, bool isNavigation, Exception? exception, GraphObject? graph)
    {
        PropertyResult result = new()
        {
            Name = name,
            IsNavigation = isNavigation,
            TestSuccess = true,
            Error = exception,
            GraphObject = graph
        };

        properties.Add(name, result);
        return result;
    }

    public PropertyResult AddTestNotSuccess(string name, bool isNavigation, Exception? exception, GraphObject? graph = null)
    {
        PropertyResult result = new()
        {
            Name = name,
            IsNavigation = isNavigation,
            TestSuccess = false,
            Error = exception,
            GraphObject = graph
        };

        properties.Add(name, result);
        return result;
    }
}
