/*
 * Filter condition in one of two forms. It is either a flat list of expressions joined by AND or
 * OR, or, through the KnownType subclasses, a group of nested conditions.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Query;

[KnownType(typeof(OrCriteria))]
[KnownType(typeof(AndCriteria))]
public class SearchCondition
{
    public SearchCondition(ConditionType type)
    {
        this.Type = type;
    }

    /// <summary>
    /// Type defaults to OR when it is omitted.
    /// </summary>
    public SearchCondition(IEnumerable<ConditionExpression> expressions, ConditionType type = ConditionType.OR)
    {
        this.Type = type;
        this.Expressions = expressions;
    }

    public ConditionType Type { get; protected set; }
    public virtual IEnumerable<ConditionExpression> Expressions { get; protected set; }
}
