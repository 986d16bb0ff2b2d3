/*
 * Holds the settings of a category definition: a name, a filter, a target type, two flags,
 * property values, a change type and a query with its property names. It has no behaviour of its
 * own.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit;

class CategoryDefinition
{
    internal string Name { get; set; }
    internal string Filter { get; set; }
    internal string TargetType { get; set; }
    internal bool IsDefault { get; set; }
    internal bool MatchAll { get; set; }
    internal keyValuePair[] PropertyValues { get; set; }
    internal objectChangeType ChangeType { get; set; }
    internal IQueryOptions Query { get; set; }
    internal string[] QueryProps { get; set; }
}
