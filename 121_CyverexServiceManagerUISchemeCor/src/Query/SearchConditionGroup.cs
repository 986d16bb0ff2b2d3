/*
 * Base of AndCriteria and OrCriteria, holding nested conditions but no expressions.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.UIScheme.Core.Query;
public abstract class SearchConditionGroup : SearchCondition
{
    protected SearchConditionGroup(IEnumerable<SearchCondition> conditions, ConditionType type)
        : base(type)
    {
        this.Conditions = conditions;
    }

    public IEnumerable<SearchCondition> Conditions { get; protected set; }

    /// <summary>
    /// Reading Expressions on a group throws NotSupportedException, so code that walks a condition
    /// must read Conditions for groups.
    /// </summary>
    public override IEnumerable<ConditionExpression> Expressions => throw new NotSupportedException();
}
