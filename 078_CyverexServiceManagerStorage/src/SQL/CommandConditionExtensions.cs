/*
 * Combines CommandCondition queries into SQL boolean text: AND lists stay bare, while OR lists are
 * wrapped in parentheses so they keep their grouping inside a larger AND.
 */
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.SQL;

public static class CommandConditionExtensions
{
    public static string AndJoin(this IEnumerable<CommandCondition> conditions)
    {
        return string.Join(" AND ", conditions.Select(item => item.BuildQuery()));
    }

    public static string OrJoin(this IEnumerable<CommandCondition> conditions)
    {
        // An empty or null OR list gives an empty string rather than "()".
        if (conditions == null || !conditions.Any())
            return string.Empty;

        return "(" + string.Join(" OR ", conditions.Select(item => item.BuildQuery())) + ")";
    }

    public static string And(this CommandCondition left, CommandCondition right)
    {
        return left.BuildQuery() + " AND " + right.BuildQuery();
    }
}
