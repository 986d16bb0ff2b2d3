/*
 * Logical connective that joins query conditions: AND or OR.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Query;

public enum ConditionType
{
    AND,
    OR,
}
