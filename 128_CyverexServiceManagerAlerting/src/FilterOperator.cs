/*
 * Lists the comparison kinds a filter condition can map to.
 */
namespace Cyverex.ServiceManager.Alerting;

public enum FilterOperator
{
    Undefined,
    Equals,
    StartsWith,
    Contains,
    EndsWith,
    Unsupported
}
