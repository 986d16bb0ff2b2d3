/*
 * Condition group whose nested conditions are combined with AND.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Query;
public sealed class AndCriteria : SearchConditionGroup
{
    public AndCriteria(params SearchCondition[] conditions)
        : base(conditions, ConditionType.AND)
    {
    }
}
