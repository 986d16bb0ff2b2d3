/*
 * Comparison kinds a collected filter value can carry, including Undefined and Unsupported.
 */
namespace Cyverex.ServiceManager.Provider.Query
{
    public enum FilterOperator
    {
        Undefined,
        Equals,
        StartsWith,
        Contains,
        EndsWith,
        Unsupported
    }
}
