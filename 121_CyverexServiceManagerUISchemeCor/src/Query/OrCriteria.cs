/*
 * Condition group whose nested conditions are combined with OR.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Query;
public sealed class OrCriteria : SearchConditionGroup
{
    public OrCriteria(params SearchCondition[] conditions)
        : base(conditions, ConditionType.OR)
    {
    }
}
