/*
 * String matching operators for query conditions: prefix, substring, suffix or exact equality.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Query;

public enum ConditionOperator
{
    StartsWith,
    Contains,
    EndsWith,
    Equal,
}
